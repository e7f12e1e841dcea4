using System;
using System.Collections.Generic;
using LanneDor.MELTANIA.Common;

namespace LanneDor.MELTANIA.ViewModels
{
    public class Calculator
    {
        public string CurrencyName { get; set; }
        public DateTime? Date { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public decimal? Amount { get; set; }
        public ContractType? ContractType { get; set; }
    }

    public class OptionCalc
    {
        public string CurrencyName { get; set; }
    }

    public class OptionCalcResponse
    {
    }

    public class BackTestingCalcResponse
    {
    }

    public class PerformanceRealisationCalc
    {
    }

    public class FutureMTMCalc
    {
    }

    public class FutureMTMCalcResponse
    {
    }

    public class AdditionalHedgeCalcRequest
    {
    }

    public class AdditionalHedgeCalc
    {
    }

    public class EDCPremiumCalc
    {
    }

    public class PivotTableCalc
    {
    }

    public class StrategyCalcRequest
    {
    }

    public class StrategyCalcResponse
    {
    }
}
