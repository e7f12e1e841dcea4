/*
 * Declares the administration operations: companies with their logo, addresses, currencies, yearly
 * turnover and exposure, divisions and marketing users, plus users and their modules, clients and
 * contacts, products, banks, brands, vessels and a log query. Most entities share the same four
 * members: list, get by Guid, save returning the saved model, and delete returning a bool.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.BusinessObjects.Interfaces
{
    public interface IAdmin
    {
        List<Company> GetCompanies();
        Company GetCompanyById(Guid companyGuid);
        Company SaveCompany(Company model);
        bool DeleteCompanyLogo(Guid companyGuid);
        bool DeleteCompany(Guid companyGuid);
        List<Address> GetCompanyAddresses(Guid companyGuid);
        Address GetAddressById(Guid addressGuid);
        /// <summary>
        /// Child records are saved under a parent passed as its own Guid, as divisions and
        /// marketing users are below.
        /// </summary>
        Address SaveCompanyAddress(Guid companyGuid, Address model);
        /// <summary>
        /// No company Guid is passed; GenericBO.GetCompanyCurrencies stamps CompanyGuid on each
        /// Currency it returns, so a list read there carries its company here.
        /// </summary>
        bool SaveCompanyCurrency(List<Currency> currencyList);
        bool DeleteAddress(Guid addressGuid);
        Dictionary<int, string> GetCompanyModules();
        List<CompanyTurnover> GetCompanyTurnover(Guid companyGuid, int year);
        /// <summary>
        /// Turnover and exposure are read and saved as a whole list for one company and year.
        /// </summary>
        bool SaveCompanyTurnover(Guid companyGuid, int year, List<CompanyTurnover> turnovers);
        List<CompanyExposure> GetCompanyExposure(Guid companyGuid, int year);
        bool SaveCompanyExposure(Guid companyGuid, int year, List<CompanyExposure> exposures);

        List<CompanyDivision> GetCompanyDivisions(Guid companyGuid);
        CompanyDivision GetCompanyDivisionById(Guid divisionGuid);
        CompanyDivision SaveCompanyDivision(Guid companyGuid, CompanyDivision model);
        bool DeleteCompanyDivision(Guid divisionGuid);

        List<MarketingUser> GetMarketingUsers(Guid divisionGuid);
        MarketingUser GetMarketingUserById(Guid marketingUserGuid);
        MarketingUser SaveMarketingUser(Guid divisionGuid, MarketingUser model);
        bool DeleteMarketingUser(Guid marketingUserGuid);

        List<User> GetUsers();
        User GetUserById(Guid userGuid);
        User SaveUser(User model);
        bool DeleteUser(Guid userGuid);
        string SendActivationLink(User model);
        string ResetPassword(User model);
        bool LockUnlockUser(User model);
        bool SaveUserModules(Guid userGuid, List<Module> modules);

        List<Client> GetClients();
        Client GetClientById(Guid clientGuid);
        Client SaveClient(Client model);
        bool DeleteClient(Guid clientGuid);
        List<Contact> GetClientContacts(Guid clientGuid);
        Contact GetClientContactById(Guid contactGuid);
        Contact SaveClientContact(Guid clientGuid, Contact model);
        bool DeleteClientContact(Guid contactGuid);

        List<Product> GetProducts();
        Product GetProductById(Guid productGuid);
        Product SaveProduct(Product model);
        bool DeleteProduct(Guid productGuid);

        List<Bank> GetBanks();
        Bank GetBankById(Guid bankGuid);
        Bank SaveBank(Bank model);
        bool DeleteBank(Guid bankGuid);

        List<Brand> GetBrands();
        Brand GetBrandById(Guid brandGuid);
        Brand SaveBrand(Brand model);
        bool DeleteBrand(Guid brandGuid);

        List<Vessel> GetVessels();
        Vessel GetVesselById(Guid vesselGuid);
        Vessel SaveVessel(Vessel model);
        bool DeleteVessel(Guid vesselGuid);

        /// <summary>
        /// The only asynchronous member; it returns a DataTableResponse page of logs for a
        /// LogRequest.
        /// </summary>
        Task<DataTableResponse<Log>> GetLogs(LogRequest request);
    }
}
