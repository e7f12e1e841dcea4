/*
 * Exposes administrator endpoints for companies and their addresses, currencies, turnover and
 * exposure, plus divisions, marketing users, users, clients and contacts, products, banks, brands,
 * vessels and logs. Every action forwards its route, query or body values to the injected IAdmin
 * and returns that call's result in a 200 OK. List actions wrap the returned list in a
 * DataTableResponse. Apart from the IAdmin reference the controller keeps no state, so there is no
 * required order between calls.
 */
using System;

using Microsoft.AspNetCore.Mvc;

using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.ViewModels;
using Newtonsoft.Json;
using System.Linq;

namespace LanneDor.MELTANIA.Web.API.Controllers
{
    /// <summary>
    /// With ApiController, complex parameters such as Company or List&lt;Currency&gt; bind from the
    /// JSON body without [FromBody], and a request whose model state is invalid gets an automatic
    /// 400 before the action runs. Produces and Consumes restrict bodies to application/json. The
    /// AuthorizeRole attribute sits on the class, so it covers every action below.
    /// </summary>
    [ApiController]
    [Produces("application/json")]
    [Consumes("application/json")]
    [AuthorizeRole(UserRole.Administator)]
    public class AdminController : ControllerBase
    {
        /// <summary>
        /// The only dependency and the only field; each action reads it and none writes it.
        /// </summary>
        private readonly IAdmin iAdmin;

        /// <summary>
        /// Called by the dependency-injection container, which supplies the IAdmin implementation
        /// registered at startup.
        /// </summary>
        public AdminController(IAdmin admin)
        {
            iAdmin = admin;
        }

        #region COMPANY

        /// <summary>
        /// From the DataTableRequest, only Draw is read here; the full list comes back with no
        /// paging or filtering applied in this method.
        /// </summary>
        [HttpGet, Route("api/admin/getcompanies")]
        public ActionResult<DataTableResponse<Company>> GetCompanies([FromQuery] DataTableRequest request)
        {
            // The list-action pattern used throughout: fetch the whole list, set both record
            // counts to its size, echo Draw, and return the wrapper.
            var response = new DataTableResponse<Company>();

            var companies = this.iAdmin.GetCompanies();
            response.Data = companies;
            // Both counts are the list size because nothing is filtered here; with 12 companies,
            // RecordsTotal = 12 and RecordsFiltered = 12. A null list would throw on Count and end
            // in a server error.
            response.RecordsFiltered = companies.Count;
            response.RecordsTotal = companies.Count;
            // Draw is echoed unchanged so a DataTables client can match this response to the
            // request that asked for it.
            response.Draw = request.Draw;

            return Ok(response);
        }

        /// <summary>
        /// The result is returned as is. If the business layer returns null, the default ASP.NET
        /// Core formatters turn Ok(null) into a 204 No Content rather than a 404.
        /// </summary>
        [HttpGet, Route("api/admin/getcompanybyid/{companyGuid}")]
        public ActionResult<Company> GetCompanyById(Guid companyGuid)
        {
            var company = this.iAdmin.GetCompanyById(companyGuid);
            return Ok(company);
        }

        [HttpPost, Route("api/admin/savecompany")]
        public ActionResult<Company> SaveCompany(Company model)
        {
            // The parameter is overwritten with SaveCompany's return value, so the client gets
            // back whatever object the business layer returns, not the one it posted.
            model = this.iAdmin.SaveCompany(model);
            return Ok(model);
        }

        [HttpDelete, Route("api/admin/deletecompanylogo/{companyGuid}")]
        public ActionResult<bool> DeleteCompanyLogo(Guid companyGuid)
        {
            // A false result is still sent with status 200; the caller has to read the boolean
            // body to learn whether anything was deleted.
            bool isDeleted = this.iAdmin.DeleteCompanyLogo(companyGuid);
            return Ok(isDeleted);
        }

        [HttpDelete, Route("api/admin/deletecompany/{companyGuid}")]
        public ActionResult<bool> DeleteCompany(Guid companyGuid)
        {
            bool isDeleted = this.iAdmin.DeleteCompany(companyGuid);
            return Ok(isDeleted);
        }

        [HttpGet, Route("api/admin/getcompanyaddresses/{companyGuid}")]
        public ActionResult<DataTableResponse<Address>> GetCompanyAddress(Guid companyGuid, [FromQuery] DataTableRequest request)
        {
            var response = new DataTableResponse<Address>();

            // The address list is scoped by the company key from the route, and the same count and
            // Draw rules as GetCompanies apply.
            var addresses = this.iAdmin.GetCompanyAddresses(companyGuid);
            response.Data = addresses;
            response.RecordsFiltered = addresses.Count;
            response.RecordsTotal = addresses.Count;
            response.Draw = request.Draw;

            return Ok(response);
        }

        [HttpGet, Route("api/admin/getaddressbyid/{addressGuid}")]
        public ActionResult<Address> GetAddressById(Guid addressGuid)
        {
            var address = this.iAdmin.GetAddressById(addressGuid);
            return Ok(address);
        }

        [HttpPost, Route("api/admin/savecompanyaddress/{companyGuid}")]
        public ActionResult<Address> SaveCompanyAddress(Guid companyGuid, Address model)
        {
            // The company key comes from the route and the address from the body, so one address
            // payload can be saved under whichever company the URL names.
            model = this.iAdmin.SaveCompanyAddress(companyGuid, model);
            return Ok(model);
        }

        /// <summary>
        /// The route carries no company key; SaveCompanyCurrency receives only the posted list.
        /// </summary>
        [HttpPost, Route("api/admin/savecompanycurrency")]
        public ActionResult<bool> SaveCompanyCurrency(System.Collections.Generic.List<Currency> currencyList)
        {
            bool isSaved = this.iAdmin.SaveCompanyCurrency(currencyList);
            return Ok(isSaved);
        }

        [HttpDelete, Route("api/admin/deleteaddress/{addressGuid}")]
        public ActionResult<bool> DeleteAddress(Guid addressGuid)
        {
            bool isDeleted = this.iAdmin.DeleteAddress(addressGuid);
            return Ok(isDeleted);
        }

        [HttpGet, Route("api/admin/getcompanymodules")]
        public ActionResult<System.Collections.Generic.Dictionary<int, string>> GetCompanyModules()
        {
            // The integer keys of this dictionary are written as JSON object property names, so
            // clients receive them as strings.
            var modules = this.iAdmin.GetCompanyModules();
            return Ok(modules);
        }

        /// <summary>
        /// Year is bound from the route as an int; a segment that cannot be parsed as an integer
        /// fails model binding, and ApiController answers it with a 400.
        /// </summary>
        [HttpGet, Route("api/admin/getcompanyturnover/{companyGuid}/{year}")]
        public ActionResult<System.Collections.Generic.List<CompanyTurnover>> GetCompanyTurnover(Guid companyGuid, int year)
        {
            var turnovers = this.iAdmin.GetCompanyTurnover(companyGuid, year);
            return Ok(turnovers);
        }

        [HttpPost, Route("api/admin/savecompanyturnover/{companyGuid}/{year}")]
        public ActionResult<bool> SaveCompanyTurnover(Guid companyGuid, int year, System.Collections.Generic.List<CompanyTurnover> turnovers)
        {
            // The call's result is not used; the response is true whenever SaveCompanyTurnover
            // returns without throwing.
            this.iAdmin.SaveCompanyTurnover(companyGuid, year, turnovers);
            return Ok(true);
        }

        [HttpGet, Route("api/admin/getcompanyexposure/{companyGuid}/{year}")]
        public ActionResult<System.Collections.Generic.List<CompanyExposure>> GetCompanyExposure(Guid companyGuid, int year)
        {
            var exposure = this.iAdmin.GetCompanyExposure(companyGuid, year);
            return Ok(exposure);
        }

        [HttpPost, Route("api/admin/savecompanyexposure/{companyGuid}/{year}")]
        public ActionResult<bool> SaveCompanyExposure(Guid companyGuid, int year, System.Collections.Generic.List<CompanyExposure> exposures)
        {
            // As with turnover, true is returned as long as no exception is thrown.
            this.iAdmin.SaveCompanyExposure(companyGuid, year, exposures);
            return Ok(true);
        }

        #endregion

        #region COMPANY DIVISION

        [HttpGet, Route("api/admin/getcompanydivisions/{companyGuid}")]
        public ActionResult<DataTableResponse<CompanyDivision>> GetCompanyDivisions(Guid companyGuid, [FromQuery] DataTableRequest request)
        {
            var response = new DataTableResponse<CompanyDivision>();

            // The divisions are scoped by the company key in the route, and Draw and the counts
            // follow the shared list pattern.
            var divisions = this.iAdmin.GetCompanyDivisions(companyGuid);
            response.Data = divisions;
            response.RecordsFiltered = divisions.Count;
            response.RecordsTotal = divisions.Count;
            response.Draw = request.Draw;

            return Ok(response);
        }

        [HttpGet, Route("api/admin/getcompanydivisionbyid/{divisionGuid}")]
        public ActionResult<CompanyDivision> GetCompanyDivisionById(Guid divisionGuid)
        {
            var division = this.iAdmin.GetCompanyDivisionById(divisionGuid);
            return Ok(division);
        }

        [HttpPost, Route("api/admin/savecompanydivision/{companyGuid}")]
        public ActionResult<CompanyDivision> SaveCompanyDivision(Guid companyGuid, CompanyDivision model)
        {
            // The division's parent company comes from the route, not from the posted body.
            model = this.iAdmin.SaveCompanyDivision(companyGuid, model);
            return Ok(model);
        }

        [HttpDelete, Route("api/admin/deletecompanydivision/{divisionGuid}")]
        public ActionResult<bool> DeleteCompanyDivision(Guid divisionGuid)
        {
            bool isDeleted = this.iAdmin.DeleteCompanyDivision(divisionGuid);
            return Ok(isDeleted);
        }

        #endregion

        #region MARKETING USER

        [HttpGet, Route("api/admin/getmarketingusers/{divisionGuid}")]
        public ActionResult<DataTableResponse<MarketingUser>> GetMarketingUsers(Guid divisionGuid, [FromQuery] DataTableRequest request)
        {
            var response = new DataTableResponse<MarketingUser>();
            // The list starts empty so that Count is valid even when the business layer is
            // skipped.
            var users = new System.Collections.Generic.List<MarketingUser>();
            // An all-zero division key skips the IAdmin call and returns a well-formed response
            // with 0 records; any other key is passed on.
            if (divisionGuid != Guid.Empty)
            {
                users = this.iAdmin.GetMarketingUsers(divisionGuid);
            }

            response.Data = users;
            response.RecordsFiltered = users.Count;
            response.RecordsTotal = users.Count;
            response.Draw = request.Draw;

            return Ok(response);
        }

        [HttpGet, Route("api/admin/getmarketinguserbyid/{marketingUserGuid}")]
        public ActionResult<MarketingUser> GetMarketingUserById(Guid marketingUserGuid)
        {
            var marketingUser = this.iAdmin.GetMarketingUserById(marketingUserGuid);
            return Ok(marketingUser);
        }

        [HttpPost, Route("api/admin/savemarketinguser/{divisionGuid}")]
        public ActionResult<MarketingUser> SaveMarketingUser(Guid divisionGuid, MarketingUser model)
        {
            // The division key in the route names where the posted marketing user is saved.
            model = this.iAdmin.SaveMarketingUser(divisionGuid, model);
            return Ok(model);
        }

        [HttpDelete, Route("api/admin/deletemarketinguser/{marketingUserGuid}")]
        public ActionResult<bool> DeleteMarketingUser(Guid marketingUserGuid)
        {
            bool isDeleted = this.iAdmin.DeleteMarketingUser(marketingUserGuid);
            return Ok(isDeleted);
        }

        #endregion

        #region USER

        [HttpGet, Route("api/admin/getusers")]
        public ActionResult<DataTableResponse<User>> GetUsers([FromQuery] DataTableRequest request)
        {
            var response = new DataTableResponse<User>();

            // The user list follows the same pattern: the whole result, both counts equal to its
            // size, and Draw echoed.
            var users = this.iAdmin.GetUsers();
            response.Data = users;
            response.RecordsFiltered = users.Count;
            response.RecordsTotal = users.Count;
            response.Draw = request.Draw;

            return Ok(response);
        }

        [HttpGet, Route("api/admin/getuserbyid/{userGuid}")]
        public ActionResult<User> GetUserById(Guid userGuid)
        {
            var user = this.iAdmin.GetUserById(userGuid);
            return Ok(user);
        }

        [HttpPost, Route("api/admin/saveuser")]
        public ActionResult<User> SaveUser(User model)
        {
            // The saved user returned by the business layer replaces the posted model in the
            // response.
            model = this.iAdmin.SaveUser(model);
            return Ok(model);
        }

        [HttpDelete, Route("api/admin/deleteuser/{userGuid}")]
        public ActionResult<bool> DeleteUser(Guid userGuid)
        {
            bool isDeleted = this.iAdmin.DeleteUser(userGuid);
            return Ok(isDeleted);
        }

        [HttpPost, Route("api/admin/sendactivationlink")]
        public ActionResult<string> SendActivationLink(User model)
        {
            // The posted User is passed whole to the business layer, which produces the message.
            var message = this.iAdmin.SendActivationLink(model);
            return Ok(new ObjectResult(message));
        }

        [HttpPost, Route("api/admin/resetpassword")]
        public ActionResult<string> ResetPassword(User model)
        {
            // The message returned by ResetPassword becomes the response body unchanged.
            var message = this.iAdmin.ResetPassword(model);
            return Ok(message);
        }

        [HttpPost, Route("api/admin/lockunlockuser")]
        public ActionResult<bool> LockUnlockUser(User model)
        {
            // The boolean from LockUnlockUser is passed through as the body; this action adds no
            // meaning of its own to true or false.
            bool isLocked = this.iAdmin.LockUnlockUser(model);
            return Ok(isLocked);
        }

        [HttpPost, Route("api/admin/saveusermodules/{userGuid}")]
        public ActionResult<bool> SaveUserModules(Guid userGuid, System.Collections.Generic.List<Module> modules)
        {
            // The module list from the body is saved against the user named in the route, not
            // against any key inside the body.
            bool isSaved = this.iAdmin.SaveUserModules(userGuid, modules);
            return Ok(isSaved);
        }

        #endregion

        #region CLIENT

        [HttpGet, Route("api/admin/getclients")]
        public ActionResult<DataTableResponse<Client>> GetClients([FromQuery] DataTableRequest request)
        {
            var response = new DataTableResponse<Client>();

            // The client list follows the shared list pattern with no filtering.
            var clients = this.iAdmin.GetClients();
            response.Data = clients;
            response.RecordsFiltered = clients.Count;
            response.RecordsTotal = clients.Count;
            response.Draw = request.Draw;

            return Ok(response);
        }

        [HttpGet, Route("api/admin/getclientbyid/{clientGuid}")]
        public ActionResult<Client> GetClientById(Guid clientGuid)
        {
            var client = this.iAdmin.GetClientById(clientGuid);
            return Ok(client);
        }

        [HttpPost, Route("api/admin/saveclient")]
        public ActionResult<Client> SaveClient(Client model)
        {
            model = this.iAdmin.SaveClient(model);
            return Ok(model);
        }

        [HttpDelete, Route("api/admin/deleteclient/{clientGuid}")]
        public ActionResult DeleteClient(Guid clientGuid)
        {
            bool isDeleted = this.iAdmin.DeleteClient(clientGuid);
            return Ok(isDeleted);
        }
        #endregion

        #region CLIENT CONTACT

        [HttpGet, Route("api/admin/getclientcontacts/{clientGuid}")]
        public ActionResult<DataTableResponse<Contact>> GetClientContacts(Guid clientGuid, [FromQuery] DataTableRequest request)
        {
            var response = new DataTableResponse<Contact>();

            // The contact list is scoped by the client key in the route.
            var contacts = this.iAdmin.GetClientContacts(clientGuid);
            response.Data = contacts;
            response.RecordsFiltered = contacts.Count;
            response.RecordsTotal = contacts.Count;
            response.Draw = request.Draw;

            return Ok(response);
        }

        [HttpGet, Route("api/admin/getclientcontactbyid/{contactGuid}")]
        public ActionResult<Contact> GetClientContactById(Guid contactGuid)
        {
            var contact = this.iAdmin.GetClientContactById(contactGuid);
            return Ok(contact);
        }

        [HttpPost, Route("api/admin/saveclientcontact/{clientGuid}")]
        public ActionResult<Contact> SaveClientContact(Guid clientGuid, Contact model)
        {
            // The parent client comes from the route, and the saved contact returned by the
            // business layer is sent back.
            model = this.iAdmin.SaveClientContact(clientGuid, model);
            return Ok(model);
        }

        [HttpDelete, Route("api/admin/deleteclientcontact/{contactGuid}")]
        public ActionResult<bool> DeleteClientContact(Guid contactGuid)
        {
            bool isDeleted = this.iAdmin.DeleteClientContact(contactGuid);
            return Ok(isDeleted);
        }

        #endregion

        #region PRODUCT

        [HttpGet, Route("api/admin/getproducts")]
        public ActionResult<DataTableResponse<Product>> GetProducts([FromQuery] DataTableRequest request)
        {
            var response = new DataTableResponse<Product>();

            // The product list is returned whole, with both counts equal to its size.
            var products = this.iAdmin.GetProducts();
            response.Data = products;
            response.RecordsFiltered = products.Count;
            response.RecordsTotal = products.Count;
            response.Draw = request.Draw;

            return Ok(response);
        }

        [HttpGet, Route("api/admin/getproductbyid/{productGuid}")]
        public ActionResult<Product> GetProductById(Guid productGuid)
        {
            var product = this.iAdmin.GetProductById(productGuid);
            return Ok(product);
        }

        [HttpPost, Route("api/admin/saveproduct")]
        public ActionResult<Product> SaveProduct(Product model)
        {
            // The response holds the business layer's returned product rather than the posted one.
            model = this.iAdmin.SaveProduct(model);
            return Ok(model);
        }

        [HttpDelete, Route("api/admin/deleteproduct/{productGuid}")]
        public ActionResult<bool> DeleteProduct(Guid productGuid)
        {
            bool isDeleted = this.iAdmin.DeleteProduct(productGuid);
            return Ok(isDeleted);
        }

        #endregion

        #region BANK

        [HttpGet, Route("api/admin/getbanks")]
        public ActionResult<DataTableResponse<Bank>> GetBanks([FromQuery] DataTableRequest request)
        {
            var response = new DataTableResponse<Bank>();

            // The bank list follows the same fetch, count and Draw steps as every other list
            // action.
            var banks = this.iAdmin.GetBanks();
            response.Data = banks;
            response.RecordsFiltered = banks.Count;
            response.RecordsTotal = banks.Count;
            response.Draw = request.Draw;

            return Ok(response);
        }

        [HttpGet, Route("api/admin/getbankbyid/{bankGuid}")]
        public ActionResult<Bank> GetBankById(Guid bankGuid)
        {
            var bank = this.iAdmin.GetBankById(bankGuid);
            return Ok(bank);
        }

        [HttpPost, Route("api/admin/savebank")]
        public ActionResult<Bank> SaveBank(Bank model)
        {
            // The saved bank object comes from SaveBank's return value.
            model = this.iAdmin.SaveBank(model);
            return Ok(model);
        }

        [HttpDelete, Route("api/admin/deletebank/{bankGuid}")]
        public ActionResult<bool> DeleteBank(Guid bankGuid)
        {
            bool isDeleted = this.iAdmin.DeleteBank(bankGuid);
            return Ok(isDeleted);
        }

        #endregion

        #region BRAND

        [HttpGet, Route("api/admin/getbrands")]
        public ActionResult<DataTableResponse<Brand>> GetBrands([FromQuery] DataTableRequest request)
        {
            var response = new DataTableResponse<Brand>();

            // The brand list is returned whole, with RecordsTotal and RecordsFiltered both equal
            // to its size.
            var brands = this.iAdmin.GetBrands();
            response.Data = brands;
            response.RecordsFiltered = brands.Count;
            response.RecordsTotal = brands.Count;
            response.Draw = request.Draw;

            return Ok(response);
        }

        [HttpGet, Route("api/admin/getbrandbyid/{brandGuid}")]
        public ActionResult<Brand> GetBrandById(Guid brandGuid)
        {
            var brand = this.iAdmin.GetBrandById(brandGuid);
            return Ok(brand);
        }

        [HttpPost, Route("api/admin/savebrand")]
        public ActionResult<Brand> SaveBrand(Brand model)
        {
            // The posted brand is replaced by the object SaveBank's counterpart SaveBrand returns.
            model = this.iAdmin.SaveBrand(model);
            return Ok(model);
        }

        [HttpDelete, Route("api/admin/deletebrand/{brandGuid}")]
        public ActionResult<bool> DeleteBrand(Guid brandGuid)
        {
            bool isDeleted = this.iAdmin.DeleteBrand(brandGuid);
            return Ok(isDeleted);
        }

        #endregion

        #region VESSEL

        [HttpGet, Route("api/admin/getvessels")]
        public ActionResult<DataTableResponse<Vessel>> GetVessels([FromQuery] DataTableRequest request)
        {
            var response = new DataTableResponse<Vessel>();

            // The vessel list follows the same pattern, so an empty list yields counts of 0 and an
            // empty Data.
            var vessels = this.iAdmin.GetVessels();
            response.Data = vessels;
            response.RecordsFiltered = vessels.Count;
            response.RecordsTotal = vessels.Count;
            response.Draw = request.Draw;

            return Ok(response);
        }

        [HttpGet, Route("api/admin/getvesselbyid/{vesselGuid}")]
        public ActionResult<Vessel> GetVesselById(Guid vesselGuid)
        {
            var vessel = this.iAdmin.GetVesselById(vesselGuid);
            return Ok(vessel);
        }

        [HttpPost, Route("api/admin/savevessel")]
        public ActionResult<Vessel> SaveVessel(Vessel model)
        {
            // The saved vessel returned by the business layer is what the client receives.
            model = this.iAdmin.SaveVessel(model);
            return Ok(model);
        }

        [HttpDelete, Route("api/admin/deletevessel/{vesselGuid}")]
        public ActionResult<bool> DeleteVessel(Guid vesselGuid)
        {
            bool isDeleted = this.iAdmin.DeleteVessel(vesselGuid);
            return Ok(isDeleted);
        }

        #endregion

        #region LOGS

        [HttpGet, Route("api/admin/getlogtypes")]
        public ActionResult GetLogTypes()
        {
            // Lists every LogTypes member except the ones excluded below, maps each member's
            // numeric value to its name passed through Helper.ToTitleCase, and collects the pairs
            // into a dictionary. A member added to LogTypes later is offered automatically unless
            // it is added to this exclusion chain. If two members ever share a numeric value,
            // Enum.GetValues yields that value twice and ToDictionary throws ArgumentException on
            // the duplicate key.
            var response = Enum.GetValues(typeof(LogTypes)).Cast<LogTypes>().Where(e => e != LogTypes.AccountActivation && e != LogTypes.Unknown
                                                                && e != LogTypes.Application
                                                                && e != LogTypes.Security
                                                                && e != LogTypes.ChangePassword
                                                                && e != LogTypes.RolesModuleAccessModified
                                                                && e != LogTypes.RolesNewRoleAdded
                                                                && e != LogTypes.UserAccountAdded
                                                                && e != LogTypes.UserAccountDeleted
                                                                && e != LogTypes.UserAccountModified
                                                                && e != LogTypes.UserSendActivationEmail
                                                                && e != LogTypes.PopulatingDatabase
                                                                && e != LogTypes.AccountLocked
                                                                && e != LogTypes.AccountUnlocked
                                                                && e != LogTypes.PasswordReset
                                                                && e != LogTypes.UserModulesModified).ToDictionary(t => (int)t, t => Helper.ToTitleCase(t.ToString()));

            // The integer keys are written as JSON property names, so clients receive them as
            // strings.
            return Ok(response);
        }

        /// <summary>
        /// The action is asynchronous, so the request thread is not held while GetLogs runs.
        /// LogRequest is bound from the query string rather than the body.
        /// </summary>
        [HttpGet, Route("api/admin/getlogs")]
        public async System.Threading.Tasks.Task<ActionResult> GetLogs([FromQuery] LogRequest request)
        {
            // The awaited result is returned without paging or reshaping here, so any filtering
            // the LogRequest asks for is carried out inside GetLogs.
            var response = await this.iAdmin.GetLogs(request);
            return Ok(response);
        }

        #endregion
    }
}
