/*
 * Request and response shapes for the forex calculators: conversion, option pricing with greeks,
 * back-testing, realisation performance, futures mark-to-market, additional hedging, EDC premium,
 * pivot levels and option strategy payoffs. Money values are decimal everywhere except the option
 * pricing pair, which uses double. FutureMTMContract is shared by the futures request and
 * response, with ForwardRate and MTM nullable.
 */
using System;
using System.Collections.Generic;
using LanneDor.MELTANIA.Common;

namespace LanneDor.MELTANIA.ViewModels
{
    /// <summary>
    /// Every field is nullable, so a request can supply only the fields its calculation needs.
    /// </summary>
    public class Calculator
    {
        public string CurrencyName { get; set; }
        public DateTime? Date { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public decimal? Amount { get; set; }
        public ContractType? ContractType { get; set; }
    }

    /// <summary>Volatility and rates in percent a year (DomesticRate of INR, ForeignRate of the currency).</summary>
    public class OptionCalc
    {
        public string CurrencyName { get; set; }
        public double Strike { get; set; }
        /// <summary>
        /// ExpiryDate, unlike the other calculators' dates, is a required value.
        /// </summary>
        public DateTime ExpiryDate { get; set; }
        public double Volatility { get; set; }
        /// <summary>
        /// Rates are in percent: a DomesticRate of 6.5 means 6.5% a year.
        /// </summary>
        public double DomesticRate { get; set; }
        public double ForeignRate { get; set; }
    }

    /// <summary>Premiums per unit of the currency; vega per 1% of volatility, theta per day.</summary>
    public class OptionCalcResponse
    {
        public double Spot { get; set; }
        public double Forward { get; set; }
        public double CallPremium { get; set; }
        public double PutPremium { get; set; }
        public double CallDelta { get; set; }
        public double PutDelta { get; set; }
        public double Gamma { get; set; }
        /// <summary>
        /// With Vega given per 1% of volatility, a Vega of 0.02 means the premium changes by 0.02
        /// per unit when volatility moves from 8% to 9%.
        /// </summary>
        public double Vega { get; set; }
        public double CallTheta { get; set; }
        public double PutTheta { get; set; }
    }

    public class BackTestingCalcResponse
    {
        public DateTime RateDate { get; set; }
        public decimal SpotRate { get; set; }
        public decimal HedgedRate { get; set; }
        /// <summary>
        /// One row per RateDate in the back-test, comparing the spot on that date with the hedged
        /// rate.
        /// </summary>
        public decimal GainLoss { get; set; }
    }

    public class PerformanceRealisationCalc
    {
        public DateTime Date { get; set; }
        public string CurrencyName { get; set; }
        public ContractType ContractType { get; set; }
        public decimal Amount { get; set; }
        public decimal RealisedRate { get; set; }
        /// <summary>
        /// Amount and RealisedRate are required inputs, while MarketRate and GainLoss are nullable.
        /// </summary>
        public decimal? MarketRate { get; set; }
        public decimal? GainLoss { get; set; }
    }

    public class FutureMTMCalc
    {
        public string CurrencyName { get; set; }
        public ContractType ContractType { get; set; }
        public List<FutureMTMContract> Contracts { get; set; }
    }

    public class FutureMTMContract
    {
        public DateTime MaturityDate { get; set; }
        public decimal Amount { get; set; }
        public decimal Rate { get; set; }
        public decimal? ForwardRate { get; set; }
        public decimal? MTM { get; set; }
    }

    public class FutureMTMCalcResponse
    {
        public List<FutureMTMContract> Contracts { get; set; }
        /// <summary>
        /// TotalMTM is a plain decimal alongside the per-contract MTM values in Contracts.
        /// </summary>
        public decimal TotalMTM { get; set; }
    }

    /// <summary>HedgeRatio in percent of each month's exposure.</summary>
    public class AdditionalHedgeCalcRequest
    {
        public string CurrencyName { get; set; }
        public ContractType ContractType { get; set; }
        /// <summary>
        /// A HedgeRatio of 60 asks for 60% of each month's Exposure.
        /// </summary>
        public decimal HedgeRatio { get; set; }
        public List<AdditionalHedgeCalc> Exposures { get; set; }
    }

    public class AdditionalHedgeCalc
    {
        /// <summary>
        /// Month is a plain int, with no date attached to it.
        /// </summary>
        public int Month { get; set; }
        public decimal Exposure { get; set; }
        public decimal Hedged { get; set; }
        public decimal AdditionalHedge { get; set; }
        public decimal? ForwardRate { get; set; }
    }

    public class EDCPremiumCalc
    {
        public decimal SpotRate { get; set; }
        public decimal ForwardRate { get; set; }
        public decimal Premium { get; set; }
    }

    public class PivotTableCalc
    {
        /// <summary>
        /// One set of levels per RateDate: a pivot with three levels above it (R1 to R3) and three
        /// below it (S1 to S3).
        /// </summary>
        public DateTime RateDate { get; set; }
        public decimal Pivot { get; set; }
        public decimal R1 { get; set; }
        public decimal R2 { get; set; }
        public decimal R3 { get; set; }
        public decimal S1 { get; set; }
        public decimal S2 { get; set; }
        public decimal S3 { get; set; }
    }

    /// <summary>Payoffs at Levels steps of Step either side of the live spot.</summary>
    public class StrategyCalcRequest
    {
        public string CurrencyName { get; set; }
        public decimal Step { get; set; }
        /// <summary>
        /// Step 0.5 with Levels 4 reaches 2.0 above and below the live spot.
        /// </summary>
        public int Levels { get; set; }
        public List<StrategyLeg> Legs { get; set; }
    }

    /// <summary>Quantity is positive for a bought option, negative for a sold one; Premium per unit.</summary>
    public class StrategyLeg
    {
        public OptionType OptionType { get; set; }
        public decimal Strike { get; set; }
        public decimal Premium { get; set; }
        /// <summary>
        /// A leg with Quantity -1000 is a sold option on 1000 units.
        /// </summary>
        public decimal Quantity { get; set; }
    }

    public class StrategyCalcResponse
    {
        public decimal Spot { get; set; }
        /// <summary>
        /// A list of pairs rather than a dictionary keeps the points in order; Newtonsoft writes
        /// each pair as an object with Key and Value.
        /// </summary>
        public List<KeyValuePair<decimal, decimal>> Payoffs { get; set; }
    }
}
