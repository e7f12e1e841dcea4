using System;
using System.Collections.Generic;
using System.Linq;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.DataAccessObjects;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.BusinessObjects
{
    public class GenericBO : IGeneric
    {
        private readonly MeltaniaContext db;

        public GenericBO(MeltaniaContext context)
        {
            db = context;
        }

        public List<Country> GetAuthCountries() => throw new NotImplementedException();
        public List<Currency> GetAuthCurrencies() => throw new NotImplementedException();
        public List<Country> GetCountries() => throw new NotImplementedException();
        public List<Currency> GetCurrencies() => throw new NotImplementedException();
        public List<Currency> GetCompanyCurrencies(Guid companyGuid) => throw new NotImplementedException();

        /// <summary>
        /// The company's currencies that carry outstanding exposure of the trade type (its orders' outstanding), each with
        /// what is hedged against it (its forwards' outstanding); isAll adds the company's other currencies.
        /// </summary>
        public List<HedgeCurrency> GetHedgeCurrencies(Guid companyGuid, TradeType tradeType, bool isAll)
        {
            var type = (ContractType)(int)tradeType;
            var exposure = db.Calc(db.Orders.Where(o => o.CompanyGuid == companyGuid && o.ContractType == type).ToList())
                .GroupBy(o => o.CurrencyId).ToDictionary(g => g.Key, g => g.Sum(o => Math.Max(o.OutstandingValue ?? 0, 0)));
            var hedged = db.Calc(db.Forwards.Where(f => f.CompanyGuid == companyGuid && f.ContractType == type).ToList())
                .GroupBy(f => f.CurrencyId).ToDictionary(g => g.Key, g => g.Sum(f => Math.Max(f.OutstandingAmount ?? 0, 0)));
            var own = isAll ? db.CompanyCurrencies.Where(c => c.CompanyGuid == companyGuid).Select(c => c.CurrencyId).ToList() : new List<int>();
            return db.Currencies.ToList().Where(c => exposure.GetValueOrDefault(c.CurrencyId) > 0 || own.Contains(c.CurrencyId))
                .Select(c => new HedgeCurrency { CurrencyId = c.CurrencyId, CurrencyCode = c.CurrencyCode, Exposure = exposure.GetValueOrDefault(c.CurrencyId), Hedged = hedged.GetValueOrDefault(c.CurrencyId) })
                .ToList();
        }

        public Dictionary<int, string> GetAddressTypes() => throw new NotImplementedException();
        public Dictionary<int, string> GetYearTypes() => throw new NotImplementedException();
        public List<KeyValue> GetYearsByType(YearType yearType) => throw new NotImplementedException();
    }
}
