using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.BusinessObjects.Interfaces
{
    /// <summary>
    /// Declares lookups of reference data: countries and currencies, in plain and Auth variants, a
    /// company's currencies, hedge currencies by trade type with an isAll switch, and address and
    /// year types as id-to-name maps.
    /// </summary>
    public interface IGeneric
    {
        List<Country> GetAuthCountries();
        List<Currency> GetAuthCurrencies();
        List<Country> GetCountries();
        List<Currency> GetCurrencies();
        List<Currency> GetCompanyCurrencies(Guid companyGuid);
        List<HedgeCurrency> GetHedgeCurrencies(Guid companyGuid, TradeType tradeType, bool isAll);
        Dictionary<int, string> GetAddressTypes();
        Dictionary<int, string> GetYearTypes();
        List<KeyValue> GetYearsByType(YearType yearType);
    }
}
