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
        /// <summary>The periods the charts group dates into; monthly when not given.</summary>
        public YearType? DateType { get; set; }
        public Guid? BankGuid { get; set; }
        public ForwardType? ForwardType { get; set; }

        public ReportRequest Copy() => (ReportRequest)MemberwiseClone();
    }

    /// <summary>One point of a chart: its label, the series it belongs to (null for a single series) and its sum.</summary>
    public class ChartData
    {
        public string Label { get; set; }
        public string Group { get; set; }
        public decimal Value { get; set; }
    }

    public class QuarterMonthChartData
    {
        public string Label { get; set; }
        public List<ChartData> Months { get; set; }
        public List<ChartData> Quarters { get; set; }
    }

    /// <summary>Months and quarters with one series a currency.</summary>
    public class QuarterMonthCurrencyChartData : QuarterMonthChartData
    {
    }

    public class CurrencyGroupData
    {
        public string Label { get; set; }
        public List<ChartData> Data { get; set; }
    }

    public class CurrencyGroupDataList
    {
        public List<CurrencyGroupData> Data { get; set; }
    }

    public class HedgeCurrencyGroupDataList : CurrencyGroupDataList
    {
    }

    /// <summary>A currency's figures of a contract type (in that currency) over the request, or over one period of it.</summary>
    public class MISReport
    {
        public string CurrencyCode { get; set; }
        public ContractType ContractType { get; set; }
        public string Period { get; set; }
        public decimal OrderValue { get; set; }
        public decimal InvoiceValue { get; set; }
        public decimal ForwardAmount { get; set; }
        public decimal? ForwardRate { get; set; }
        public decimal OutstandingAmount { get; set; }
        public decimal UtilisedAmount { get; set; }
        /// <summary>The forward rate realised on the amounts utilised, weighted by amount.</summary>
        public decimal? EffectiveRate { get; set; }
    }

    public class MISReportMultiple
    {
        public Guid? CompanyGuid { get; set; }
        public string CompanyName { get; set; }
        public List<MISReport> Data { get; set; }
    }

    /// <summary>What is outstanding of each kind of transaction, in the transactions' currencies.</summary>
    public class TransactionHeader
    {
        public decimal OrderOutstanding { get; set; }
        public decimal InvoiceOutstanding { get; set; }
        public decimal ForwardOutstanding { get; set; }
        public decimal BorrowingOutstanding { get; set; }
        public decimal AdvanceOutstanding { get; set; }
        public decimal EEFCOutstanding { get; set; }
    }

    public class RiskManagementData
    {
        public string CurrencyCode { get; set; }
        public decimal Exposure { get; set; }
        public decimal Hedged { get; set; }
        public decimal Unhedged { get; set; }
        public decimal HedgeRatio { get; set; }
        public decimal? SpotRate { get; set; }
        /// <summary>The unhedged exposure at the live spot rate, in the base currency.</summary>
        public decimal? UnhedgedValue { get; set; }
    }

    /// <summary>A currency's average rates and its gain or loss in the base currency.</summary>
    public class GainLossData
    {
        public string CurrencyCode { get; set; }
        public decimal? BudgetRate { get; set; }
        public decimal? ForwardRate { get; set; }
        public decimal? RealisedRate { get; set; }
        public decimal? SpotRate { get; set; }
        public decimal Realised { get; set; }
        public decimal Unrealised { get; set; }
    }

    public class GainLossList
    {
        public List<GainLossData> Data { get; set; }
        public decimal Realised { get; set; }
        public decimal Unrealised { get; set; }
        public decimal Total { get; set; }
    }

    /// <summary>Groups by period, each with its points by currency.</summary>
    public class PeriodGroupReport : CurrencyGroupDataList
    {
    }
}
