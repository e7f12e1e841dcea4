/*
 * Administers a master company's data: its companies and their details, tenant users, clients,
 * products, banks, brands, vessels and the log. Reads go straight to the context's filtered sets.
 * Writes go through the private Save, Delete and Replace helpers, which call the context's own
 * Save, Delete and GetById and write one log row per change. User saves keep modules within what
 * the tenant's master company has and keep the account state set by the activation, lock and
 * password flows. Password resets go through IAccount and logo removal through IFile.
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
    /// <summary>A master company's own data; the context's tenant filter keeps every query to the signed-in user's tenant.</summary>
    public class AdminBO : IAdmin
    {
        private readonly MeltaniaContext db;
        private readonly AppSetting setting;
        private readonly IAccount iAccount;
        private readonly IFile iFile;

        public AdminBO(MeltaniaContext context, AppSetting appSetting, IAccount account, IFile file)
        {
            db = context;
            setting = appSetting;
            iAccount = account;
            iFile = file;
        }

        /// <summary>Inserts or updates a row of the tenant and logs which it was.</summary>
        private T Save<T>(T model, LogTypes added = LogTypes.MasterDataAdded, LogTypes modified = LogTypes.MasterDataModified) where T : Entity
        {
            // isNew is true only when db.Save hands back the very object passed in; the log counts
            // that as an add and any other returned object as a modify.
            var saved = db.Save(model);
            var isNew = ReferenceEquals(saved, model);
            db.WriteLog(isNew ? added : modified, $"{typeof(T).Name} {(isNew ? "added" : "modified")}");
            return saved;
        }

        private bool Delete<T>(Guid id, LogTypes deleted = LogTypes.MasterDataDeleted) where T : Entity
        {
            // Logs only when the context reports a row removed; an unknown Guid returns false with
            // no log.
            var isDeleted = db.Delete<T>(id);
            if (isDeleted) { db.WriteLog(deleted, $"{typeof(T).Name} deleted"); }
            return isDeleted;
        }

        /// <summary>
        /// GetById yields a query, and FirstOrDefault gives null for a Guid not in the filtered
        /// set.
        /// </summary>
        private T ById<T>(Guid id) where T : Entity => db.GetById<T>(id).FirstOrDefault();

        /// <summary>Replaces the stored rows with the given ones, each as a new row of the tenant.</summary>
        private bool Replace<T>(IQueryable<T> stored, IEnumerable<T> rows) where T : Entity
        {
            // The removals and the new rows go in one SaveChanges, so an empty rows list clears
            // the stored set. Always returns true.
            db.RemoveRange(stored);
            db.AddRange(rows);
            db.SaveChanges();
            db.WriteLog(LogTypes.MasterDataModified, $"{typeof(T).Name} replaced");
            return true;
        }

        /// <summary>The tenant's master company, whose Modules are all its users may have.</summary>
        private List<string> TenantModules(Guid? tenant) =>
            (db.Companies.FirstOrDefault(c => c.CompanyGuid == tenant && c.IsMaster == true)?.Modules ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        /// <summary>
        /// Trims each requested module and keeps only those the master company lists, in request
        /// order with duplicates dropped; Intersect compares with case. Example: master 'A,B' and
        /// request ' B ,C,B' give 'B'. With no master company the result is empty.
        /// </summary>
        private string LimitModules(Guid? tenant, IEnumerable<string> modules) =>
            string.Join(",", modules.Select(m => m.Trim()).Intersect(TenantModules(tenant)));

        /// <summary>
        /// A null Guid is looked up as Guid.Empty; a user who is missing or outside the filtered
        /// set ends in a 404 ExceptionEx.
        /// </summary>
        private User TenantUser(Guid? userGuid) => ById<User>(userGuid ?? Guid.Empty) ?? throw new ExceptionEx("User not found.", HttpStatusCode.NotFound);

        public List<Company> GetCompanies() => db.Companies.ToList();
        public Company GetCompanyById(Guid companyGuid) => ById<Company>(companyGuid);

        /// <summary>Only the master company stays a master, with the tenant code, modules and state the platform gave it.</summary>
        public Company SaveCompany(Company model)
        {
            // The stored row counts as master only if it has this Guid and IsMaster is true. A new
            // company, with a null Guid, looks up Guid.Empty and is never a master.
            var master = db.GetById<Company>(model.CompanyGuid ?? Guid.Empty).FirstOrDefault(c => c.IsMaster == true);
            (model.IsMaster, model.TenantCode, model.Modules) = (master != null, master?.TenantCode, master?.Modules);
            (model.IsActive, model.RegistrationGuid) = master != null ? (master.IsActive, master.RegistrationGuid) : (model.IsActive, model.RegistrationGuid);
            // By now a non-master has IsMaster false and a null TenantCode and Modules, whatever
            // the request sent. A master gets back its stored tenant code, modules, IsActive and
            // RegistrationGuid.
            return Save(model);
        }

        public bool DeleteCompanyLogo(Guid companyGuid)
        {
            // Collects every file row tied to the company; FileGuid.Value requires each one to
            // have a Guid.
            var files = db.Files.Where(f => f.RefGuid == companyGuid && f.RefType == DTable.Company).Select(f => f.FileGuid.Value).ToList();
            files.ForEach(iFile.DeleteFile);
            // True when at least one file was found and passed to DeleteFile.
            return files.Count > 0;
        }

        public bool DeleteCompany(Guid companyGuid) => Delete<Company>(companyGuid);

        public List<Address> GetCompanyAddresses(Guid companyGuid) => db.Addresses.Where(a => a.CompanyGuid == companyGuid).ToList();
        public Address GetAddressById(Guid addressGuid) => ById<Address>(addressGuid);

        public Address SaveCompanyAddress(Guid companyGuid, Address model)
        {
            // The given companyGuid overrides any the model carries.
            model.CompanyGuid = companyGuid;
            return Save(model);
        }

        /// <summary>Each company named in the list gets exactly the listed currencies.</summary>
        public bool SaveCompanyCurrency(List<Currency> currencyList)
        {
            // Groups by company, and each group replaces only that company's currencies. Companies
            // absent from the list keep theirs, and an empty list changes nothing. Example: two
            // rows for one company and one for another give two Replace calls.
            foreach (var company in currencyList.GroupBy(c => c.CompanyGuid))
            {
                Replace(db.CompanyCurrencies.Where(c => c.CompanyGuid == company.Key),
                    company.Select(c => new CompanyCurrency { CompanyCurrencyGuid = Guid.NewGuid(), CompanyGuid = company.Key, CurrencyId = c.CurrencyId }));
            }
            return true;
        }

        public bool DeleteAddress(Guid addressGuid) => Delete<Address>(addressGuid);

        /// <summary>
        /// Module names from the master company become enum values keyed by their int. Enum.Parse
        /// throws on a stored name that is not a Module.
        /// </summary>
        public Dictionary<int, string> GetCompanyModules() =>
            TenantModules(db.TenantGuid).Select(Enum.Parse<Module>).Distinct().ToDictionary(m => (int)m, m => m.ToString());

        public List<CompanyTurnover> GetCompanyTurnover(Guid companyGuid, int year) => db.CompanyTurnovers.Where(t => t.CompanyGuid == companyGuid && t.Year == year).ToList();

        /// <summary>
        /// The Select runs when Replace's AddRange enumerates it, after the stored rows are marked
        /// removed. Each incoming row gets a new Guid and the given company and year, so any ids or
        /// years it carried are overwritten.
        /// </summary>
        public bool SaveCompanyTurnover(Guid companyGuid, int year, List<CompanyTurnover> turnovers) =>
            Replace(db.CompanyTurnovers.Where(t => t.CompanyGuid == companyGuid && t.Year == year),
                turnovers.Select(t => { t.CompanyTurnoverGuid = Guid.NewGuid(); t.CompanyGuid = companyGuid; t.Year = year; return t; }));

        public List<CompanyExposure> GetCompanyExposure(Guid companyGuid, int year) => db.CompanyExposures.Where(e => e.CompanyGuid == companyGuid && e.Year == year).ToList();

        /// <summary>
        /// The same replace as for turnovers, applied to the company-year's exposure rows.
        /// </summary>
        public bool SaveCompanyExposure(Guid companyGuid, int year, List<CompanyExposure> exposures) =>
            Replace(db.CompanyExposures.Where(e => e.CompanyGuid == companyGuid && e.Year == year),
                exposures.Select(e => { e.CompanyExposureGuid = Guid.NewGuid(); e.CompanyGuid = companyGuid; e.Year = year; return e; }));

        public List<CompanyDivision> GetCompanyDivisions(Guid companyGuid) => db.CompanyDivisions.Where(d => d.CompanyGuid == companyGuid).ToList();
        public CompanyDivision GetCompanyDivisionById(Guid divisionGuid) => ById<CompanyDivision>(divisionGuid);

        public CompanyDivision SaveCompanyDivision(Guid companyGuid, CompanyDivision model)
        {
            model.CompanyGuid = companyGuid;
            return Save(model);
        }

        public bool DeleteCompanyDivision(Guid divisionGuid) => Delete<CompanyDivision>(divisionGuid);

        public List<MarketingUser> GetMarketingUsers(Guid divisionGuid) => db.MarketingUsers.Where(m => m.CompanyDivisionGuid == divisionGuid).ToList();
        public MarketingUser GetMarketingUserById(Guid marketingUserGuid) => ById<MarketingUser>(marketingUserGuid);

        public MarketingUser SaveMarketingUser(Guid divisionGuid, MarketingUser model)
        {
            // The given division overrides any the model carries.
            model.CompanyDivisionGuid = divisionGuid;
            return Save(model);
        }

        public bool DeleteMarketingUser(Guid marketingUserGuid) => Delete<MarketingUser>(marketingUserGuid);

        public List<User> GetUsers() => db.Users.ToList();
        public User GetUserById(Guid userGuid) => ById<User>(userGuid);

        /// <summary>
        /// A new user is approved but not active: they set a password through the activation link. An update keeps the
        /// account's state, which the activation, lock and password flows own.
        /// </summary>
        public User SaveUser(User model)
        {
            // SuperAdmin can never be given here; a request for it ends in a 403.
            if (model.UserRole == UserRole.SuperAdmin) { throw new ExceptionEx("A tenant's user is an Admin or a Standard user.", HttpStatusCode.Forbidden); }
            // A null or unknown Guid, or one outside the tenant, makes this an insert.
            var stored = ById<User>(model.UserGuid ?? Guid.Empty);
            // A new user starts approved, inactive and unlocked, with a fresh activation code and
            // no registration Guid; SendActivationLink mails that code.
            if (stored == null)
            {
                // Uniqueness is checked across every tenant, past the query filters, as in
                // AccountBO.RegisterUser.
                if (string.IsNullOrEmpty(model.UserName) || db.Users.IgnoreQueryFilters().Any(u => u.UserName == model.UserName))
                {
                    throw new ExceptionEx("The user name is empty or taken.", HttpStatusCode.Conflict);
                }
                (model.IsActive, model.IsApproved, model.IsLocked, model.IsPasswordResetRequired) = (false, true, false, false);
                (model.ActivationCode, model.CreatedDate, model.RegistrationGuid) = (Guid.NewGuid(), DateTime.UtcNow, null);
            }
            else
            {
                (model.UserName, model.IsActive, model.IsApproved, model.IsLocked) = (stored.UserName, stored.IsActive, stored.IsApproved, stored.IsLocked);
                (model.IsPasswordResetRequired, model.CreatedDate, model.RegistrationGuid) = (stored.IsPasswordResetRequired, stored.CreatedDate, stored.RegistrationGuid);
            }
            // On update the user name, every flag, the created date and the registration Guid were
            // copied from the stored row, so a request cannot change them. The master company is
            // the stored one, else the context's TenantGuid, else what the model sent.
            model.MasterCompanyGuid = stored?.MasterCompanyGuid ?? db.TenantGuid ?? model.MasterCompanyGuid;
            // Missing Modules count as none, and the rest are cut to the master company's modules
            // by LimitModules.
            model.Modules = LimitModules(model.MasterCompanyGuid, (model.Modules ?? "").Split(','));
            return Save(model, LogTypes.UserAccountAdded, LogTypes.UserAccountModified);
        }

        public bool DeleteUser(Guid userGuid) => Delete<User>(userGuid, LogTypes.UserAccountDeleted);

        public string SendActivationLink(User model)
        {
            var user = TenantUser(model.UserGuid);
            // An active account, or one with no code, gets a message and no mail; this includes a
            // user whose code ActivateUserAccount has cleared.
            if (user.IsActive == true || user.ActivationCode == null) { return "The account is already active."; }
            AccountBO.SendActivationMail(setting, user);
            db.WriteLog(LogTypes.UserSendActivationEmail, $"Activation link sent to {user.Email}", user);
            return $"An activation link has been sent to {user.Email}.";
        }

        public string ResetPassword(User model)
        {
            var user = TenantUser(model.UserGuid);
            // AccountBO's reset finds the user again by name across all tenants, which matches
            // because user names are unique everywhere.
            iAccount.ResetPassword(user.UserName);
            return $"A password reset link has been sent to {user.Email}.";
        }

        public bool LockUnlockUser(User model)
        {
            var user = TenantUser(model.UserGuid);
            // Toggles the lock: a null lock counts as unlocked and becomes locked. The return
            // value is the new state.
            user.IsLocked = user.IsLocked != true;
            db.SaveChanges();
            db.WriteLog(user.IsLocked.Value ? LogTypes.AccountLocked : LogTypes.AccountUnlocked, $"{user.UserName} {(user.IsLocked.Value ? "locked" : "unlocked")}", user);
            return user.IsLocked.Value;
        }

        public bool SaveUserModules(Guid userGuid, List<Module> modules)
        {
            var user = TenantUser(userGuid);
            // Modules are limited by the user's own master company, not by the context's tenant.
            user.Modules = LimitModules(user.MasterCompanyGuid, modules.Select(m => m.ToString()));
            db.SaveChanges();
            db.WriteLog(LogTypes.UserModulesModified, $"{user.UserName}: {user.Modules}", user);
            return true;
        }

        public List<Client> GetClients() => db.Clients.ToList();
        public Client GetClientById(Guid clientGuid) => ById<Client>(clientGuid);
        public Client SaveClient(Client model) => Save(model);
        public bool DeleteClient(Guid clientGuid) => Delete<Client>(clientGuid);

        public List<Contact> GetClientContacts(Guid clientGuid) => db.Contacts.Where(c => c.ClientGuid == clientGuid).ToList();
        public Contact GetClientContactById(Guid contactGuid) => ById<Contact>(contactGuid);

        public Contact SaveClientContact(Guid clientGuid, Contact model)
        {
            model.ClientGuid = clientGuid;
            return Save(model);
        }

        public bool DeleteClientContact(Guid contactGuid) => Delete<Contact>(contactGuid);

        public List<Product> GetProducts() => db.Products.ToList();
        public Product GetProductById(Guid productGuid) => ById<Product>(productGuid);
        public Product SaveProduct(Product model) => Save(model);
        public bool DeleteProduct(Guid productGuid) => Delete<Product>(productGuid);

        public List<Bank> GetBanks() => db.Banks.ToList();
        public Bank GetBankById(Guid bankGuid) => ById<Bank>(bankGuid);
        public Bank SaveBank(Bank model) => Save(model);
        public bool DeleteBank(Guid bankGuid) => Delete<Bank>(bankGuid);

        public List<Brand> GetBrands() => db.Brands.ToList();
        public Brand GetBrandById(Guid brandGuid) => ById<Brand>(brandGuid);
        public Brand SaveBrand(Brand model) => Save(model);
        public bool DeleteBrand(Guid brandGuid) => Delete<Brand>(brandGuid);

        public List<Vessel> GetVessels() => db.Vessels.ToList();
        public Vessel GetVesselById(Guid vesselGuid) => ById<Vessel>(vesselGuid);
        public Vessel SaveVessel(Vessel model) => Save(model);
        public bool DeleteVessel(Guid vesselGuid) => Delete<Vessel>(vesselGuid);

        /// <summary>The tenant's log rows of the type and dates asked for (ToDate takes in its whole day), newest first, one page.</summary>
        public async Task<DataTableResponse<Log>> GetLogs(LogRequest request)
        {
            // ToDate loses its time and gains a day, and the bound is exclusive, so a ToDate at
            // 15:30 still takes in rows up to the next midnight. FromDate is used as given.
            var to = request.ToDate?.Date.AddDays(1);
            var logs = db.Logs.Where(l => (request.LogType == null || l.LogType == request.LogType)
                && (request.FromDate == null || l.LogDate >= request.FromDate) && (to == null || l.LogDate < to));
            // The count is taken before paging, and the same total fills RecordsFiltered.
            var total = await logs.CountAsync();
            var page = logs.OrderByDescending(l => l.LogDate).Skip(request.Start);
            // A Length of zero or less returns every row from Start on.
            if (request.Length > 0) { page = page.Take(request.Length); }
            return new DataTableResponse<Log> { Draw = request.Draw, RecordsTotal = total, RecordsFiltered = total, Data = await page.ToListAsync() };
        }
    }
}
