/*
 * Manages master companies, sign-ups awaiting approval and which master company each user belongs
 * to, all through the one MeltaniaContext given to the constructor. A master company is a
 * Companies row whose IsMaster is true. A pending registration is a user with a RegistrationGuid
 * who is not yet approved, paired with the non-master company row that shares that
 * RegistrationGuid. Approving a registration turns that company into a master and makes the user
 * its Admin with the company's modules, then saves, logs and mails the user. Several writes look
 * up their master company through Master, which throws a not-found ExceptionEx, and writes that
 * set a tenant code pass it through CheckTenant first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.DataAccessObjects;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.BusinessObjects
{
    /// <summary>The SuperAdmin's TenantGuid is null, so the tenant filter lets it see every tenant.</summary>
    public class SuperAdminBO : ISuperAdmin
    {
        private readonly MeltaniaContext db;
        /// <summary>
        /// Supplies the mail settings and the web URL that go into the approval mail and the
        /// activation mail.
        /// </summary>
        private readonly AppSetting setting;

        public SuperAdminBO(MeltaniaContext context, AppSetting appSetting)
        {
            db = context;
            setting = appSetting;
        }

        /// <summary>
        /// Every master-company query starts from here, so a company counts as master only when
        /// IsMaster is exactly true; a null flag counts as not master.
        /// </summary>
        private IQueryable<Company> MasterCompanies => db.Companies.Where(c => c.IsMaster == true);

        /// <summary>Users who signed up and wait for approval.</summary>
        private IQueryable<User> Registrations => db.Users.Where(u => u.RegistrationGuid != null && u.IsApproved != true);

        /// <summary>
        /// Keys each module by its numeric enum value and names it by its enum name, so a module
        /// whose value is 3 becomes the pair 3 and its name; ToDictionary throws if the same module
        /// appears twice.
        /// </summary>
        private static Dictionary<int, string> ToModules(IEnumerable<Module> modules) => modules.ToDictionary(m => (int)m, m => m.ToString());

        public Dictionary<int, string> GetModules() => ToModules(Enum.GetValues<Module>());

        public List<Company> GetMasterCompanies() => MasterCompanies.OrderBy(c => c.CompanyName).ToList();

        /// <summary>
        /// Returns only active masters, unsorted, while GetMasterCompanies returns every master
        /// ordered by name.
        /// </summary>
        public Task<List<Company>> GetAuthMasterCompanies() => MasterCompanies.Where(c => c.IsActive == true).ToListAsync();

        /// <summary>
        /// Returns null when no master has that guid; Master below throws instead.
        /// </summary>
        public Company GetMasterCompanyById(Guid companyGuid) => MasterCompanies.FirstOrDefault(c => c.CompanyGuid == companyGuid);

        private static ExceptionEx NotFound(string what) => new(what + " not found.", HttpStatusCode.NotFound);

        /// <summary>
        /// Used where a missing master must stop the operation with a not-found error rather than
        /// carry on with null.
        /// </summary>
        private Company Master(Guid? guid) => MasterCompanies.FirstOrDefault(c => c.CompanyGuid == guid) ?? throw NotFound("Master company");

        private void CheckTenant(Company model)
        {
            // The code must pass IsValidTenant and must not be held by any other master, compared
            // case-insensitively, so ABC is rejected while another master holds abc. The model's
            // own CompanyGuid is excluded, so saving a master again with its current code passes.
            if (!Validations.IsValidTenant(model.TenantCode)
                || MasterCompanies.Any(c => c.TenantCode.ToLower() == model.TenantCode.ToLower() && c.CompanyGuid != model.CompanyGuid))
            {
                throw new ExceptionEx("Invalid or used tenant code.");
            }
        }

        /// <summary>With a user, approves its registration: its company (with the posted values) becomes the master company.</summary>
        public void CreateMasterAccount(Company model, User user)
        {
            Company company = null;
            if (user != null)
            {
                // The registration is reloaded by both guids, so only a pending, unapproved
                // sign-up can be approved; the passed user object supplies only the keys.
                user = Registrations.FirstOrDefault(u => u.UserGuid == user.UserGuid && u.RegistrationGuid == user.RegistrationGuid)
                    ?? throw NotFound("Registration");
                // The company that signed up with the user shares its RegistrationGuid and is not
                // yet a master.
                company = db.Companies.FirstOrDefault(c => c.RegistrationGuid == user.RegistrationGuid && c.IsMaster != true);
            }
            // With no user, or with no matching company, the posted model is inserted as a new
            // company under a fresh guid.
            if (company == null)
            {
                company = model ?? throw new ExceptionEx("No company given.");
                company.CompanyGuid = Guid.NewGuid();
                db.Companies.Add(company);
            }
            else if (model != null)
            {
                // The key and the RegistrationGuid are copied onto the posted model first, so
                // SetValues overwrites the stored company's values without changing those two.
                model.CompanyGuid = company.CompanyGuid;
                model.RegistrationGuid = company.RegistrationGuid;
                db.Entry(company).CurrentValues.SetValues(model);
            }
            // Runs after the merge, so the tenant code being checked is the one that will be
            // saved.
            CheckTenant(company);
            company.IsMaster = true;
            company.IsActive = true;
            // A master company names itself as its own master.
            company.MasterCompanyGuid = company.CompanyGuid;
            if (string.IsNullOrEmpty(company.Modules))
            {
                // A master with no module list gets every module name, joined with commas.
                company.Modules = string.Join(",", Enum.GetNames<Module>());
            }
            if (user != null)
            {
                user.MasterCompanyGuid = company.CompanyGuid;
                user.UserRole = UserRole.Admin;
                // The new admin gets the company's whole module list.
                user.Modules = company.Modules;
                user.IsApproved = true;
            }
            // A single SaveChanges stores the company and the approved user together, before
            // anything is logged or mailed.
            db.SaveChanges();
            db.WriteLog(LogTypes.MasterDataAdded, $"Master company {company.TenantCode} created");
            if (user != null)
            {
                Helper.SendMail(setting.Mail, user.Email, "Your account is approved",
                    $"<p>Dear {user.FirstName},</p><p>Your account {user.UserName} is approved. Please sign in at {setting.WebUrl} under {company.TenantCode}.</p>");
                db.WriteLog(LogTypes.UserAccountModified, $"Registration of {user.UserName} approved", user);
            }
        }

        public void UpdateMasterCompany(Company model)
        {
            // Called only so that it throws when the guid names no master; its result is not used.
            Master(model.CompanyGuid);
            CheckTenant(model);
            // The flag stays set whatever the posted form held.
            model.IsMaster = true;
            db.Save(model);
            db.WriteLog(LogTypes.MasterDataModified, $"Master company {model.TenantCode} updated");
        }

        /// <summary>One setting per master company; saving replaces it.</summary>
        public async Task SaveMasterCompanySetting(CompanySetting model)
        {
            Master(model.MasterCompanyGuid);
            // Takes the key of the stored setting so that Save replaces it; when the master has no
            // setting yet, the key becomes null.
            model.CompanySettingGuid = (await GetMasterCompanySetting(model.MasterCompanyGuid.Value))?.CompanySettingGuid;
            db.Save(model);
        }

        public Task<CompanySetting> GetMasterCompanySetting(Guid masterCompanyGuid) =>
            db.CompanySettings.FirstOrDefaultAsync(s => s.MasterCompanyGuid == masterCompanyGuid);

        public bool DeleteMasterCompany(Guid companyGuid)
        {
            var company = GetMasterCompanyById(companyGuid);
            // A guid that names no master returns false rather than throwing.
            if (company == null) { return false; }
            db.Companies.Remove(company);
            db.SaveChanges();
            db.WriteLog(LogTypes.MasterDataDeleted, $"Master company {company.TenantCode} deleted");
            return true;
        }

        public Dictionary<int, string> GetCompanyModules(Guid companyGuid)
        {
            // A missing company, or one with a null module list, falls back to an empty string
            // before the string is parsed into modules.
            var modules = db.Companies.Where(c => c.CompanyGuid == companyGuid).Select(c => c.Modules).FirstOrDefault() ?? "";
            return ToModules(modules.ToModules());
        }

        /// <summary>Each with the company it asked for.</summary>
        private List<User> WithCompany(List<User> users)
        {
            // Runs one query per user. MasterCompany here holds the company that signed up with
            // the user, which is not a master.
            users.ForEach(u => u.MasterCompany = db.Companies.FirstOrDefault(c => c.RegistrationGuid == u.RegistrationGuid && c.IsMaster != true));
            return users;
        }

        /// <summary>
        /// Oldest sign-up first.
        /// </summary>
        public List<User> GetRegistrations() => WithCompany(Registrations.OrderBy(u => u.CreatedDate).ToList());

        public User GetRegistrationById(Guid userGuid, Guid registrationGuid) =>
            WithCompany(Registrations.Where(u => u.UserGuid == userGuid && u.RegistrationGuid == registrationGuid).ToList()).FirstOrDefault();

        public bool DeleteRegistration(Guid userGuid, Guid registrationGuid)
        {
            var user = GetRegistrationById(userGuid, registrationGuid);
            if (user == null) { return false; }
            // The sign-up company is removed together with the user, in the same SaveChanges.
            if (user.MasterCompany != null) { db.Companies.Remove(user.MasterCompany); }
            db.Users.Remove(user);
            db.SaveChanges();
            db.WriteLog(LogTypes.UserAccountDeleted, $"Registration of {user.UserName} deleted", user);
            return true;
        }

        public string SendActivationLink(User model)
        {
            // Looks the user up among all users, not only among pending registrations.
            var user = db.Users.FirstOrDefault(u => u.UserGuid == model.UserGuid) ?? throw NotFound("User");
            if (user.IsActive == true) { return "The account is already activated."; }
            // An existing activation code is kept, so a link sent again still matches the earlier
            // one; a new code is saved before the mail goes out.
            user.ActivationCode ??= Guid.NewGuid();
            db.SaveChanges();
            AccountBO.SendActivationMail(setting, user);
            db.WriteLog(LogTypes.UserSendActivationEmail, "Activation link sent", user);
            return $"An activation link has been sent to {user.Email}.";
        }

        /// <summary>
        /// Only users that are assigned to a master company, ordered by user name.
        /// </summary>
        public Task<List<User>> GetAuthUsers() => db.Users.Where(u => u.MasterCompanyGuid != null).OrderBy(u => u.UserName).ToListAsync();

        /// <summary>The user keeps only the modules the new master company has.</summary>
        public async Task UpdateAuthUser(Guid userGuid, Guid oldMasterCompanyGuid, Guid newMasterCompanyGuid)
        {
            // The user is found only while it still belongs to the old master.
            var user = await db.Users.FirstOrDefaultAsync(u => u.UserGuid == userGuid && u.MasterCompanyGuid == oldMasterCompanyGuid)
                ?? throw NotFound("User in that master company");
            var company = Master(newMasterCompanyGuid);
            user.MasterCompanyGuid = company.CompanyGuid;
            // Keeps the user's modules that also appear in the new company's list, in the user's
            // order and without duplicates: A,B,C checked against B,C,D gives B,C.
            user.Modules = string.Join(",", (user.Modules ?? "").Split(',').Intersect((company.Modules ?? "").Split(',')));
            await db.SaveChangesAsync();
            db.WriteLog(LogTypes.UserAccountModified, $"{user.UserName} moved to {company.TenantCode}", user);
        }
    }
}
