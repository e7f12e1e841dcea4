using System;
using System.Collections.Generic;
using System.Linq;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.DataAccessObjects;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.BusinessObjects
{
    /// <summary>Reference lists: the seeded countries and currencies, those of the signed-in user's tenant, and enum lookups.</summary>
    public class GenericBO : IGeneric
    {
        private readonly MeltaniaContext db;

        public GenericBO(MeltaniaContext context)
        {
            db = context;
        }

        /// <summary>The countries of the tenant's companies' addresses.</summary>
        public List<Country> GetAuthCountries()
        {
            if (db.UserGuid == null) { return new List<Country>(); }
            var ids = db.Addresses.Where(a => a.CountryId != null).Select(a => a.CountryId.Value).Distinct().ToList();
            return db.Countries.Where(c => ids.Contains(c.CountryId)).OrderBy(c => c.CountryName).ToList();
        }

        /// <summary>The currencies saved for the tenant's companies.</summary>
        public List<Currency> GetAuthCurrencies()
        {
            if (db.UserGuid == null) { return new List<Currency>(); }
            var ids = db.CompanyCurrencies.Select(c => c.CurrencyId).Distinct().ToList();
            return db.Currencies.Where(c => ids.Contains(c.CurrencyId)).OrderBy(c => c.CurrencyCode).ToList();
        }

        public List<Country> GetCountries()
        {
            return db.Countries.OrderBy(c => c.CountryName).ToList();
        }

        public List<Currency> GetCurrencies()
        {
            return db.Currencies.OrderBy(c => c.CurrencyId).ToList();
        }

        public List<Currency> GetCompanyCurrencies(Guid companyGuid)
        {
            var ids = db.CompanyCurrencies.Where(c => c.CompanyGuid == companyGuid).Select(c => c.CurrencyId).ToList();
            var currencies = db.Currencies.Where(c => ids.Contains(c.CurrencyId)).OrderBy(c => c.CurrencyCode).ToList();
            currencies.ForEach(c => c.CompanyGuid = companyGuid);
            return currencies;
        }

        /// <summary>
        /// The company's currencies that carry outstanding exposure of the trade type (its orders not invoiced and invoices not paid), each with
        /// what is hedged against it (its forwards' outstanding); isAll adds the company's other currencies.
        /// </summary>
        public List<HedgeCurrency> GetHedgeCurrencies(Guid companyGuid, TradeType tradeType, bool isAll)
        {
            var type = (ContractType)(int)tradeType;
            var exposure = db.Calc(db.Orders.Where(o => o.CompanyGuid == companyGuid && o.ContractType == type).ToList()).Select(o => (o.CurrencyId, o.OutstandingValue))
                .Concat(db.Calc(db.Invoices.Where(i => i.CompanyGuid == companyGuid && i.ContractType == type).ToList()).Select(i => (i.CurrencyId, i.OutstandingValue)))
                .GroupBy(o => o.CurrencyId).ToDictionary(g => g.Key, g => g.Sum(o => Math.Max(o.OutstandingValue ?? 0, 0)));
            var hedged = db.Calc(db.Forwards.Where(f => f.CompanyGuid == companyGuid && f.ContractType == type).ToList())
                .GroupBy(f => f.CurrencyId).ToDictionary(g => g.Key, g => g.Sum(f => Math.Max(f.OutstandingAmount ?? 0, 0)));
            var own = isAll ? db.CompanyCurrencies.Where(c => c.CompanyGuid == companyGuid).Select(c => c.CurrencyId).ToList() : new List<int>();
            return db.Currencies.ToList().Where(c => exposure.GetValueOrDefault(c.CurrencyId) > 0 || own.Contains(c.CurrencyId))
                .Select(c => new HedgeCurrency { CurrencyId = c.CurrencyId, CurrencyCode = c.CurrencyCode, Exposure = exposure.GetValueOrDefault(c.CurrencyId), Hedged = hedged.GetValueOrDefault(c.CurrencyId) })
                .ToList();
        }

        public Dictionary<int, string> GetAddressTypes()
        {
            return Enum.GetValues<AddressType>().ToDictionary(t => (int)t, t => t.ToString().ToTitleCase());
        }

        public Dictionary<int, string> GetYearTypes()
        {
            return Enum.GetValues<YearType>().ToDictionary(t => (int)t, t => t.ToString().ToTitleCase());
        }

        /// <summary>
        /// The periods of the type from a year before the current one to a year after it: Key is the period's first
        /// day (yyyy-MM-dd), Value its name (e.g. "Mar 2025", "Q1 2025", "H1 2025", "2025").
        /// </summary>
        public List<KeyValue> GetYearsByType(YearType yearType)
        {
            var months = new[] { 0, 1, 3, 6, 12 }[(int)yearType];
            var today = DateTime.Today;
            var current = new DateTime(today.Year, (today.Month - 1) / months * months + 1, 1);
            return Enumerable.Range(-12 / months, 2 * 12 / months + 1).Select(i => current.AddMonths(i * months)).Select(d => new KeyValue
            {
                Key = d.ToString("yyyy-MM-dd"),
                Value = yearType switch
                {
                    YearType.MONTHLY => d.ToString("MMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
                    YearType.QUARTERLY => $"Q{(d.Month + 2) / 3} {d.Year}",
                    YearType.HALF_YEARLY => $"H{(d.Month + 5) / 6} {d.Year}",
                    _ => d.Year.ToString()
                }
            }).ToList();
        }
    }
}
