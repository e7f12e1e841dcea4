/*
 * An EF Core context over every table, bound to one request's signed-in user. The constructor
 * reads the user, tenant and role claims; OnModelCreating maps each DbSet type, drops properties
 * that are not columns and adds a tenant filter to each Entity type; SaveChanges stamps new rows
 * with the tenant. GetById, Save and Delete share one key lookup, so each sees only what the
 * filter lets through, and WriteLog commits at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.DataAccessObjects
{
    /// <summary>
    /// The one SQLite database. Each row that derives from Entity belongs to a tenant: queries see only the
    /// signed-in user's master company (the SuperAdmin and anonymous calls see all), and new rows take it.
    /// </summary>
    public class MeltaniaContext : DbContext
    {
        public Guid? UserGuid { get; }
        public Guid? TenantGuid { get; }
        public UserRole? Role { get; }

        public MeltaniaContext(DbContextOptions<MeltaniaContext> options, IHttpContextAccessor accessor = null) : base(options)
        {
            // Claims are read once per context; without an HTTP context or an authenticated user,
            // all three values stay null and the tenant filter lets every row through.
            var claims = accessor?.HttpContext?.User;
            if (claims?.Identity?.IsAuthenticated == true)
            {
                UserGuid = Guid.TryParse(claims.FindFirst("userguid")?.Value, out var user) ? user : null;
                // A missing or unparseable claim leaves that value null rather than throwing.
                TenantGuid = Guid.TryParse(claims.FindFirst("mastercompanyguid")?.Value, out var tenant) ? tenant : null;
                // Parsing ignores case, so "superadmin", "administrator" or "1" all give role 1.
                Role = Enum.TryParse<UserRole>(claims.FindFirst("userrole")?.Value, true, out var role) ? role : null;
            }
        }

        public DbSet<User> Users { get; set; }
        public DbSet<UserData> UserDatas { get; set; }
        public DbSet<Log> Logs { get; set; }
        public DbSet<Company> Companies { get; set; }
        public DbSet<Address> Addresses { get; set; }
        public DbSet<CompanyDivision> CompanyDivisions { get; set; }
        public DbSet<MarketingUser> MarketingUsers { get; set; }
        public DbSet<CompanyTurnover> CompanyTurnovers { get; set; }
        public DbSet<CompanyExposure> CompanyExposures { get; set; }
        public DbSet<CompanySetting> CompanySettings { get; set; }
        public DbSet<CompanyCurrency> CompanyCurrencies { get; set; }
        public DbSet<Client> Clients { get; set; }
        public DbSet<Contact> Contacts { get; set; }
        public DbSet<Brand> Brands { get; set; }
        public DbSet<Product> Products { get; set; }
        public DbSet<Bank> Banks { get; set; }
        public DbSet<Vessel> Vessels { get; set; }
        public DbSet<FileData> Files { get; set; }
        public DbSet<Order> Orders { get; set; }
        public DbSet<Shipment> Shipments { get; set; }
        public DbSet<Invoice> Invoices { get; set; }
        public DbSet<Forward> Forwards { get; set; }
        public DbSet<ForwardItem> ForwardItems { get; set; }
        public DbSet<Utilisation> Utilisations { get; set; }
        public DbSet<Cancellation> Cancellations { get; set; }
        public DbSet<Borrowing> Borrowings { get; set; }
        public DbSet<RemittancePayment> RemittancePayments { get; set; }
        public DbSet<Country> Countries { get; set; }
        public DbSet<Currency> Currencies { get; set; }
        public DbSet<ForexRate> ForexRates { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // HasQueryFilter needs a typed lambda, so the generic SetTenantFilter is found by
            // reflection and made concrete for each entity type.
            var filter = GetType().GetMethod(nameof(SetTenantFilter), BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var type in GetType().GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)).Select(p => p.PropertyType.GetGenericArguments()[0]))
            {
                var entity = modelBuilder.Entity(type);
                // Lists and links to other models are not columns.
                foreach (var property in type.GetProperties().Where(p => p.PropertyType != typeof(string) && p.PropertyType != typeof(byte[]) && (p.PropertyType.IsClass || p.PropertyType.IsInterface)))
                {
                    // Strings and byte arrays stay as columns, and nullable value types are
                    // structs, so they stay too.
                    entity.Ignore(property.Name);
                }
                if (typeof(Entity).IsAssignableFrom(type))
                {
                    // EF finds keys named Id or TypeNameId by itself; other Entity types fall back
                    // to the type name plus "Guid", so Order is keyed by OrderGuid. ForexRate does
                    // not derive from Entity, so it gets no tenant filter and keeps ForexRateId.
                    if (entity.Metadata.FindPrimaryKey() == null) { entity.HasKey(type.Name + "Guid"); }
                    filter.MakeGenericMethod(type).Invoke(this, new object[] { modelBuilder });
                }
            }
        }

        private void SetTenantFilter<T>(ModelBuilder modelBuilder) where T : Entity
        {
            // The filter tests only TenantGuid, not Role, so any user whose token has no valid
            // master company sees every tenant; TenantGuid is read from the current context on
            // each query, so one model serves every request.
            modelBuilder.Entity<T>().HasQueryFilter(e => TenantGuid == null || e.MasterCompanyGuid == TenantGuid);
        }

        public override int SaveChanges()
        {
            // Only added rows are stamped, overwriting any tenant they carried; when TenantGuid is
            // null they keep whatever value was set on them, and modified rows are left alone.
            foreach (var entry in ChangeTracker.Entries<Entity>().Where(e => e.State == EntityState.Added && TenantGuid != null))
            {
                entry.Entity.MasterCompanyGuid = TenantGuid;
            }
            return base.SaveChanges();
        }

        public override System.Threading.Tasks.Task<int> SaveChangesAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            // Runs synchronously and returns a completed task; the token is not consulted.
            return System.Threading.Tasks.Task.FromResult(SaveChanges());
        }

        /// <summary>
        /// Takes the first key property only, so the types this serves need a single Guid key.
        /// </summary>
        private PropertyInfo KeyOf<T>() => Model.FindEntityType(typeof(T)).FindPrimaryKey().Properties[0].PropertyInfo;

        public IQueryable<T> GetById<T>(Guid id) where T : Entity
        {
            var key = KeyOf<T>().Name;
            // EF.Property reaches the key column by name without a typed lambda, and the tenant
            // filter still applies, so another tenant's id finds nothing.
            return Set<T>().Where(e => EF.Property<Guid?>(e, key) == id);
        }

        /// <summary>
        /// Inserts a model whose Guid is empty or unknown (giving it a new Guid), or updates the tenant's row with that
        /// Guid. Fields the client never sees (JsonIgnore) and the tenant stay as stored.
        /// </summary>
        public T Save<T>(T model) where T : Entity
        {
            var key = KeyOf<T>();
            var id = (Guid?)key.GetValue(model);
            // For example, a null or Guid.Empty id skips the lookup and is inserted under a new
            // Guid, while a non-empty Guid that is not found here is inserted under that same
            // Guid.
            var existing = id.HasValue && id != Guid.Empty ? GetById<T>(id.Value).FirstOrDefault() : null;
            if (existing == null)
            {
                if (!id.HasValue || id == Guid.Empty) { key.SetValue(model, Guid.NewGuid()); }
                Set<T>().Add(model);
                SaveChanges();
                return model;
            }
            // Takes a snapshot of the tenant and JsonIgnore values before SetValues copies every
            // matching property from the model, then writes them back.
            var kept = typeof(T).GetProperties().Where(p => p.Name == nameof(Entity.MasterCompanyGuid) || p.GetCustomAttribute<JsonIgnoreAttribute>() != null)
                .Select(p => (p, p.GetValue(existing))).ToList();
            Entry(existing).CurrentValues.SetValues(model);
            kept.ForEach(k => k.p.SetValue(existing, k.Item2));
            SaveChanges();
            // The tracked row is returned, not the model passed in, so callers should use the
            // result.
            return existing;
        }

        public bool Delete<T>(Guid id) where T : Entity
        {
            var existing = GetById<T>(id).FirstOrDefault();
            // Also false when the row belongs to another tenant, because the filter hides it.
            if (existing == null) { return false; }
            Set<T>().Remove(existing);
            SaveChanges();
            return true;
        }

        /// <summary>Writes an event to the log table, for the given user or else the signed-in one.</summary>
        public void WriteLog(LogTypes logType, string message, User user = null)
        {
            // With a user given, its Guid, name and tenant are logged; without one, the signed-in
            // user's Guid and tenant are logged with no name.
            Logs.Add(new Log
            {
                LogGuid = Guid.NewGuid(),
                LogType = logType,
                Message = message,
                UserGuid = user?.UserGuid ?? UserGuid,
                UserName = user?.UserName,
                MasterCompanyGuid = user != null ? user.MasterCompanyGuid : TenantGuid,
                LogDate = DateTime.UtcNow
            });
            // Commits everything the context tracks, not only this log row.
            SaveChanges();
        }
    }

    /// <summary>What the POST tables filter by.</summary>
    public class TableRequest : DataTableRequest
    {
        public Guid? CompanyGuid { get; set; }
        public ContractType? ContractType { get; set; }
        public int? CurrencyId { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public string Search { get; set; }
    }
}
