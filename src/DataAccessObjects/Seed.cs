/*
 * Prepares a database at startup: it creates the schema if absent, fills the country and currency
 * lists once, and creates the SuperAdmin from settings when none exists, logging that step. Each
 * step checks first, so running it again on a filled database changes nothing.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.DataAccessObjects
{
    public class SuperAdminSetting
    {
        public string UserName { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
    }

    /// <summary>Creates the schema and the reference data the program needs, and the SuperAdmin account from settings.</summary>
    public static class Seed
    {
        /// <summary>
        /// Each entry is "code:name" and is split on ':' into the two columns, so "IN:India" gives
        /// code IN and name India.
        /// </summary>
        private static readonly string[] Countries =
        {
            "IN:India", "US:United States", "GB:United Kingdom", "DE:Germany", "FR:France", "IT:Italy", "ES:Spain", "NL:Netherlands",
            "CH:Switzerland", "JP:Japan", "CN:China", "HK:Hong Kong", "SG:Singapore", "AE:United Arab Emirates", "SA:Saudi Arabia",
            "AU:Australia", "CA:Canada", "BD:Bangladesh", "LK:Sri Lanka", "ZA:South Africa"
        };

        private static readonly string[] Currencies =
        {
            "USD:US Dollar", "EUR:Euro", "GBP:Pound Sterling", "JPY:Japanese Yen", "CHF:Swiss Franc", "AUD:Australian Dollar",
            "CAD:Canadian Dollar", "SGD:Singapore Dollar", "AED:UAE Dirham", "CNY:Chinese Yuan", "INR:Indian Rupee"
        };

        public static void Run(MeltaniaContext db, SuperAdminSetting superAdmin)
        {
            // Creates tables only for a new database; an existing database is left as it is, even
            // when the model has new columns.
            db.Database.EnsureCreated();
            // Currencies are seeded only together with countries, so a database that has countries
            // but no currencies gets none.
            if (!db.Countries.Any())
            {
                db.Countries.AddRange(Countries.Select(c => new Country { CountryCode = c.Split(':')[0], CountryName = c.Split(':')[1] }));
                db.Currencies.AddRange(Currencies.Select(c => new Currency { CurrencyCode = c.Split(':')[0], CurrencyName = c.Split(':')[1] }));
                db.SaveChanges();
            }
            // IgnoreQueryFilters makes the check span every tenant; later changes to these
            // settings do not update a SuperAdmin that already exists.
            if (superAdmin != null && !db.Users.IgnoreQueryFilters().Any(u => u.UserRole == UserRole.SuperAdmin))
            {
                // Modules holds every Module name joined by commas, the form ToModules reads back;
                // no master company is set, and with no tenant in the context SaveChanges leaves
                // it null.
                var user = new User
                {
                    UserGuid = Guid.NewGuid(), UserName = superAdmin.UserName, Email = superAdmin.Email, FirstName = "Super", LastName = "Admin",
                    UserRole = UserRole.SuperAdmin, Modules = string.Join(",", Enum.GetNames<Module>()), IsActive = true, IsApproved = true,
                    IsLocked = false, IsPasswordResetRequired = true, CreatedDate = DateTime.UtcNow
                };
                // A null password in the settings makes the hasher throw before the user is saved.
                user.PasswordHash = new PasswordHasher<User>().HashPassword(user, superAdmin.Password);
                db.Users.Add(user);
                db.SaveChanges();
                // Passing the user logs its Guid, name and tenant rather than the context's
                // signed-in values, which may be absent here.
                db.WriteLog(LogTypes.PopulatingDatabase, "SuperAdmin account created", user);
            }
        }
    }
}
