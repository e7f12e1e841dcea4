/*
 * Declares administration of master companies, their settings and modules, pending registrations,
 * activation links and authorised users. GetModules and GetCompanyModules map module ids to names.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.BusinessObjects.Interfaces
{
    public interface ISuperAdmin
    {
        Dictionary<int, string> GetModules();
        List<Company> GetMasterCompanies();
        Task<List<Company>> GetAuthMasterCompanies();
        Company GetMasterCompanyById(Guid companyGuid);
        /// <summary>
        /// Takes the company and its User in one call.
        /// </summary>
        void CreateMasterAccount(Company model, User user);
        void UpdateMasterCompany(Company model);
        Task SaveMasterCompanySetting(CompanySetting model);
        Task<CompanySetting> GetMasterCompanySetting(Guid masterCompanyGuid);
        bool DeleteMasterCompany(Guid companyGuid);
        Dictionary<int, string> GetCompanyModules(Guid companyGuid);
        List<User> GetRegistrations();
        User GetRegistrationById(Guid userGuid, Guid registrationGuid);
        bool DeleteRegistration(Guid userGuid, Guid registrationGuid);
        string SendActivationLink(User model);
        Task<List<User>> GetAuthUsers();
        /// <summary>
        /// Needs both the user's old and new master company.
        /// </summary>
        Task UpdateAuthUser(Guid userGuid, Guid oldMasterCompanyGuid, Guid newMasterCompanyGuid);
    }
}
