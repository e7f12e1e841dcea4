using System;
using System.Collections.Generic;
using LanneDor.MELTANIA.Common;

namespace LanneDor.MELTANIA.ViewModels.Report
{
    public class ReportRequest
    {
        public ReportType ReportType { get; set; }
        public Guid? CompanyGuid { get; set; }
        public int? CurrencyId { get; set; }
        public ContractType? ContractType { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
    }

    public class ChartData
    {
        public string Label { get; set; }
        public decimal Value { get; set; }
    }

    public class QuarterMonthChartData
    {
    }

    public class QuarterMonthCurrencyChartData
    {
    }

    public class CurrencyGroupDataList
    {
    }

    public class HedgeCurrencyGroupDataList
    {
    }

    public class MISReport
    {
    }

    public class MISReportMultiple
    {
    }

    public class TransactionHeader
    {
    }

    public class RiskManagementData
    {
    }

    public class GainLossData
    {
    }

    public class GainLossList
    {
    }

    public class PeriodGroupReport
    {
    }
}
