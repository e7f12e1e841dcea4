/*
 * Declares the rate service: live, forward and stored spot rates, and calculators for forwards,
 * options, back-testing, performance realisation, futures MTM, additional hedges, EDC premium,
 * pivot tables and strategies. All members but GetUserTickerData and CalcOptionRate return tasks.
 * ReportBO calls GetLiveRates and looks up each quote by its CurrencyName, a code followed by INR,
 * and its Month, reading Bid or Ask.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.BusinessObjects.Interfaces
{
    public interface IForex
    {
        List<UserData> GetUserTickerData();
        Task<List<ForexRate>> GetLiveRates();
        /// <summary>
        /// count arrives as a string, not a number.
        /// </summary>
        Task<List<ForexRate>> GetTopLiveFwdRates(string currencyName, string count);
        Task<List<ForexRate>> GetDBSpotRates(string currencyName, RateChartType rateType);
        Task<ForexRate> GetLiveMEFwdRate(string currencyName, int month);
        Task<ForexRate> GetLiveRate(string currencyName);
        Task<List<ForexRate>> CalcForwardRate(List<Calculator> request);
        OptionCalcResponse CalcOptionRate(OptionCalc request);
        Task<List<BackTestingCalcResponse>> CalcBackTesting(Calculator request);
        /// <summary>
        /// Takes its input as a System.Data.DataTable rather than a typed request.
        /// </summary>
        Task<List<PerformanceRealisationCalc>> CalcPerformanceRealisation(System.Data.DataTable dataTable);
        Task<FutureMTMCalcResponse> CalcFutureMTM(FutureMTMCalc request);
        Task<List<AdditionalHedgeCalc>> CalcAdditionalHedgeCalc(AdditionalHedgeCalcRequest request);
        Task<EDCPremiumCalc> CalcEDCPremium(string currencyName, ContractType contractType, DateTime date);
        Task<PivotTableCalc> CalcPivotTable(string currencyName);
        Task<StrategyCalcResponse> CalcStrategy(StrategyCalcRequest request);
    }
}
