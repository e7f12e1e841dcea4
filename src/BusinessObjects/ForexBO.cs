/*
 * Computes currency rates and hedging figures for pairs quoted against INR. Live quotes come from
 * one JSON list in the distributed cache under LiveRateKey, where Month 0 is spot and Month m the
 * forward to the m-th month-end. History comes from ForexRates, reading spot rows only. Small
 * helpers turn a code into its pair, pick bid or ask by contract type and interpolate a forward
 * for any date, and the public calculators combine them without writing to the database or cache.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.DataAccessObjects;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.BusinessObjects
{
    /// <summary>Live rates from the cache (the feed's JSON list), spot history from ForexRates. Exports sell at the bid, imports buy at the ask.</summary>
    public class ForexBO : IForex
    {
        private readonly MeltaniaContext db;
        private readonly AppSetting setting;
        private readonly CacheHelper cacheHelper;

        public ForexBO(MeltaniaContext context, AppSetting appSetting, IDistributedCache cache)
        {
            db = context;
            setting = appSetting;
            cacheHelper = new(cache);
        }

        /// <summary>A currency code (USD) names its pair against INR (USDINR); a pair name stays as it is.</summary>
        private static string Pair(string name) => (name ?? "").Length == 3 ? name.ToUpperInvariant() + "INR" : name?.ToUpperInvariant();

        /// <summary>
        /// Import uses the ask; export and a null type use the bid.
        /// </summary>
        private static decimal Side(ForexRate rate, ContractType? type) => type == ContractType.Import ? rate.Ask : rate.Bid;

        /// <summary>
        /// With gain = sign × (hedged − settled) × amount, a settled rate above the hedged one is a
        /// loss for an exporter and a gain for an importer.
        /// </summary>
        private static decimal Sign(ContractType? type) => type == ContractType.Import ? -1 : 1;

        /// <summary>
        /// Null or empty cache text yields an empty list, so callers see no rates rather than an
        /// error.
        /// </summary>
        private static List<ForexRate> Parse(string json) => string.IsNullOrEmpty(json) ? new() : JsonConvert.DeserializeObject<List<ForexRate>>(json, Helper.GetJsonSettings());

        /// <summary>
        /// Ordering by Month puts spot first and forwards in maturity order, which Forward and
        /// CalcEDCPremium rely on.
        /// </summary>
        private async Task<List<ForexRate>> Live(string currencyName)
        {
            var pair = Pair(currencyName);
            return (await GetLiveRates().ConfigureAwait(false)).Where(r => r.CurrencyName == pair).OrderBy(r => r.Month).ToList();
        }

        private IQueryable<ForexRate> History(string currencyName)
        {
            var pair = Pair(currencyName);
            return db.ForexRates.Where(r => r.CurrencyName == pair && r.Month == 0);
        }

        /// <summary>Month m of a quote matures at a month's end: 1 is the quote's own month, 2 the next.</summary>
        private static DateTime MonthEnd(DateTime date, int month) => new DateTime(date.Year, date.Month, 1).AddMonths(month).AddDays(-1);

        /// <summary>Forward rate = spot + forward points, interpolated linearly in days between the month-ends around the date (flat past the last).</summary>
        private static ForexRate Forward(List<ForexRate> curve, DateTime date)
        {
            // The spot row anchors the curve; without one no forward can be formed and null is
            // returned.
            var prev = curve.FirstOrDefault(r => r.Month == 0);
            if (prev == null) { return null; }
            var spotDate = prev.RateDate.Date;
            var days = Math.Max(0, (date.Date - spotDate).TotalDays);
            double from = 0;
            foreach (var rate in curve.Where(r => r.Month > 0))
            {
                var to = (MonthEnd(spotDate, rate.Month) - spotDate).TotalDays;
                if (days <= to)
                {
                    // Example: spot on day 15 of a 30-day month, target 30 days out. Month 1 ends
                    // 15 days out, so the loop moves on with from = 15. Month 2 ends 46 days out,
                    // so w = (30 − 15) / (46 − 15) ≈ 0.48 of the way from month 1's quote to month
                    // 2's. A zero-width segment, as when spot is a month's last day, takes w = 1.
                    var w = to > from ? (decimal)((days - from) / (to - from)) : 1;
                    return new ForexRate { CurrencyName = rate.CurrencyName, Month = rate.Month, RateDate = date.Date, Bid = prev.Bid + w * (rate.Bid - prev.Bid), Ask = prev.Ask + w * (rate.Ask - prev.Ask) };
                }
                prev = rate;
                from = to;
            }
            // Past the last month-end the last quote is held flat; a curve with only spot returns
            // spot for any date.
            return new ForexRate { CurrencyName = prev.CurrencyName, Month = prev.Month, RateDate = date.Date, Bid = prev.Bid, Ask = prev.Ask };
        }

        public List<UserData> GetUserTickerData()
        {
            return db.UserDatas.Where(d => d.UserGuid == db.UserGuid && d.UserDataType == UserDataType.Ticker).ToList();
        }

        public async Task<List<ForexRate>> GetLiveRates()
        {
            return Parse(await cacheHelper.GetAsync<string>(setting.LiveRateKey).ConfigureAwait(false));
        }

        public async Task<List<ForexRate>> GetTopLiveFwdRates(string currencyName, string count)
        {
            // count goes through int.Parse, so non-numeric text throws; spot is excluded, so count
            // 3 gives the first three forward months quoted.
            return (await Live(currencyName).ConfigureAwait(false)).Where(r => r.Month > 0).Take(int.Parse(count)).ToList();
        }

        public Task<List<ForexRate>> GetDBSpotRates(string currencyName, RateChartType rateType)
        {
            // Indexed by the enum's numeric value: 0 and 1 look back 7 days, 2 one month, 3 three,
            // 4 six, 5 twelve; a value past 5 throws IndexOutOfRangeException.
            var months = new[] { 0, 0, 1, 3, 6, 12 }[(int)rateType];
            var from = months == 0 ? DateTime.Today.AddDays(-7) : DateTime.Today.AddMonths(-months);
            return Task.FromResult(History(currencyName).Where(r => r.RateDate >= from).OrderBy(r => r.RateDate).ToList());
        }

        public async Task<ForexRate> GetLiveMEFwdRate(string currencyName, int month)
        {
            return (await Live(currencyName).ConfigureAwait(false)).FirstOrDefault(r => r.Month == month);
        }

        public Task<ForexRate> GetLiveRate(string currencyName) => GetLiveMEFwdRate(currencyName, 0);

        public async Task<List<ForexRate>> CalcForwardRate(List<Calculator> request)
        {
            var live = await GetLiveRates().ConfigureAwait(false);
            // Requests without a date use today; requests whose pair has no spot quote are
            // dropped, so results need not line up with requests by index.
            return request.Select(c => Forward(live.Where(r => r.CurrencyName == Pair(c.CurrencyName)).OrderBy(r => r.Month).ToList(), c.Date ?? DateTime.Today)).Where(r => r != null).ToList();
        }

        /// <summary>
        /// Polynomial approximation of the standard normal cumulative distribution: it computes the
        /// tail beyond |x| and reflects it for positive x, so N(x) + N(−x) = 1.
        /// </summary>
        private static double N(double x)
        {
            var t = 1 / (1 + 0.2316419 * Math.Abs(x));
            var p = Math.Exp(-x * x / 2) / Math.Sqrt(2 * Math.PI) * t * (0.319381530 + t * (-0.356563782 + t * (1.781477937 + t * (-1.821255978 + t * 1.330274429))));
            return x >= 0 ? 1 - p : p;
        }

        public OptionCalcResponse CalcOptionRate(OptionCalc request)
        {
            var pair = Pair(request.CurrencyName);
            // Unlike the other live lookups this reads the cache synchronously; a pair without a
            // spot quote gives null.
            var spot = Parse(cacheHelper.Get<string>(setting.LiveRateKey)).FirstOrDefault(r => r.CurrencyName == pair && r.Month == 0);
            if (spot == null) { return null; }
            // Garman–Kohlhagen: C = S·e^(-rf·T)·N(d1) − K·e^(-rd·T)·N(d2), P = K·e^(-rd·T)·N(−d2) − S·e^(-rf·T)·N(−d1),
            // d1 = (ln(S/K) + (rd − rf + σ²/2)·T) / (σ·√T), d2 = d1 − σ·√T.
            double s = (double)(spot.Bid + spot.Ask) / 2, k = request.Strike, v = request.Volatility / 100, rd = request.DomesticRate / 100, rf = request.ForeignRate / 100;
            // Time is in years with a one-day floor, so an expiry today or earlier is priced at
            // 1/365 of a year.
            var t = Math.Max(1, (request.ExpiryDate.Date - DateTime.Today).TotalDays) / 365;
            var d1 = (Math.Log(s / k) + (rd - rf + v * v / 2) * t) / (v * Math.Sqrt(t));
            var d2 = d1 - v * Math.Sqrt(t);
            double df = Math.Exp(-rd * t), ff = Math.Exp(-rf * t), n1 = Math.Exp(-d1 * d1 / 2) / Math.Sqrt(2 * Math.PI);
            var decay = -s * ff * n1 * v / (2 * Math.Sqrt(t));
            // Forward is S·e^((rd − rf)·T), equal to spot when rd = rf; thetas are per day
            // (divided by 365) and vega per volatility point (divided by 100).
            return new OptionCalcResponse
            {
                Spot = s, Forward = s * ff / df,
                CallPremium = s * ff * N(d1) - k * df * N(d2), PutPremium = k * df * N(-d2) - s * ff * N(-d1),
                CallDelta = ff * N(d1), PutDelta = -ff * N(-d1), Gamma = ff * n1 / (s * v * Math.Sqrt(t)), Vega = s * ff * n1 * Math.Sqrt(t) / 100,
                CallTheta = (decay + rf * s * ff * N(d1) - rd * k * df * N(d2)) / 365, PutTheta = (decay - rf * s * ff * N(-d1) + rd * k * df * N(-d2)) / 365
            };
        }

        public Task<List<BackTestingCalcResponse>> CalcBackTesting(Calculator request)
        {
            // A monthly exposure of Amount hedged at the period's first rate, settled at each month's last: gain = ±(hedged − settled) × Amount.
            var rows = History(request.CurrencyName).Where(r => r.RateDate >= request.FromDate && r.RateDate <= request.ToDate).OrderBy(r => r.RateDate).ToList();
            if (rows.Count == 0) { return Task.FromResult(new List<BackTestingCalcResponse>()); }
            // The range's first rate, on the contract type's side, is the hedge for every month.
            var hedged = Side(rows[0], request.ContractType);
            // Rows are in date order, so each month's Last is its final quote. Example: an export
            // of 1000 hedged at 83.00 against a month-end bid of 83.50 gives −500, and an import
            // at those rates +500. A null Amount counts as 0.
            return Task.FromResult(rows.GroupBy(r => new { r.RateDate.Year, r.RateDate.Month }).Select(g => g.Last()).Select(r => new BackTestingCalcResponse
            {
                RateDate = r.RateDate, SpotRate = Side(r, request.ContractType), HedgedRate = hedged,
                GainLoss = Sign(request.ContractType) * (hedged - Side(r, request.ContractType)) * request.Amount.GetValueOrDefault()
            }).ToList());
        }

        public Task<List<PerformanceRealisationCalc>> CalcPerformanceRealisation(DataTable dataTable)
        {
            // Columns Date, CurrencyName, ContractType, Amount, RealisedRate; gain = ±(realised − that date's spot) × Amount.
            var list = new List<PerformanceRealisationCalc>();
            // Every cell is cast to string, so a typed cell throws InvalidCastException; numbers
            // use the invariant culture with NumberStyles.Float, which rejects a thousands
            // separator such as 1,234.5.
            foreach (DataRow row in dataTable.Rows)
            {
                var item = new PerformanceRealisationCalc
                {
                    Date = DateTime.Parse((string)row["Date"], CultureInfo.InvariantCulture), CurrencyName = Pair((string)row["CurrencyName"]),
                    ContractType = Enum.Parse<ContractType>((string)row["ContractType"], true),
                    Amount = decimal.Parse((string)row["Amount"], NumberStyles.Float, CultureInfo.InvariantCulture),
                    RealisedRate = decimal.Parse((string)row["RealisedRate"], NumberStyles.Float, CultureInfo.InvariantCulture)
                };
                // A date with no quote takes the last earlier spot; with none, MarketRate and the
                // gain are null.
                var market = History(item.CurrencyName).Where(r => r.RateDate <= item.Date).OrderByDescending(r => r.RateDate).FirstOrDefault();
                item.MarketRate = market == null ? null : Side(market, item.ContractType);
                item.GainLoss = Sign(item.ContractType) * (item.RealisedRate - item.MarketRate) * item.Amount;
                list.Add(item);
            }
            return Task.FromResult(list);
        }

        public async Task<FutureMTMCalcResponse> CalcFutureMTM(FutureMTMCalc request)
        {
            // MTM = ±(contract rate − live forward of the maturity) × Amount, closed out on the other side (export at the ask).
            var curve = await Live(request.CurrencyName).ConfigureAwait(false);
            foreach (var contract in request.Contracts)
            {
                var forward = Forward(curve, contract.MaturityDate);
                // Contracts are valued at the closing side, export at the ask. Example: an export
                // at 84.00 against a forward ask of 83.60 for 1000 gives 400. With no spot, MTM
                // stays null and the total counts it as 0.
                contract.ForwardRate = forward == null ? null : Side(forward, request.ContractType == ContractType.Import ? ContractType.Export : ContractType.Import);
                contract.MTM = Sign(request.ContractType) * (contract.Rate - contract.ForwardRate) * contract.Amount;
            }
            return new FutureMTMCalcResponse { Contracts = request.Contracts, TotalMTM = request.Contracts.Sum(c => c.MTM ?? 0) };
        }

        public async Task<List<AdditionalHedgeCalc>> CalcAdditionalHedgeCalc(AdditionalHedgeCalcRequest request)
        {
            // Additional hedge = max(0, exposure × hedge ratio − hedged), at the live month-end forward of its month.
            var curve = await Live(request.CurrencyName).ConfigureAwait(false);
            foreach (var item in request.Exposures)
            {
                // HedgeRatio is a percentage: exposure 1000 at 75 with 500 hedged needs 250 more,
                // and with 800 hedged the result floors at 0.
                item.AdditionalHedge = Math.Max(0, item.Exposure * request.HedgeRatio / 100 - item.Hedged);
                // Takes the quote for exactly the item's month, with no interpolation; an unquoted
                // month leaves ForwardRate null.
                var forward = curve.FirstOrDefault(r => r.Month == item.Month);
                item.ForwardRate = forward == null ? null : Side(forward, request.ContractType);
            }
            return request.Exposures;
        }

        public async Task<EDCPremiumCalc> CalcEDCPremium(string currencyName, ContractType contractType, DateTime date)
        {
            // Premium = forward points from spot to the date = forward rate − spot rate.
            var curve = await Live(currencyName).ConfigureAwait(false);
            var forward = Forward(curve, date);
            if (forward == null) { return null; }
            var spot = Side(curve[0], contractType);
            return new EDCPremiumCalc { SpotRate = spot, ForwardRate = Side(forward, contractType), Premium = Side(forward, contractType) - spot };
        }

        public Task<PivotTableCalc> CalcPivotTable(string currencyName)
        {
            var last = History(currencyName).OrderByDescending(r => r.RateDate).FirstOrDefault();
            if (last == null) { return Task.FromResult<PivotTableCalc>(null); }
            // Classic pivot points: P = (H + L + C) / 3, R1 = 2P − L, S1 = 2P − H, R2 = P + (H − L), S2 = P − (H − L),
            // R3 = H + 2(P − L), S3 = L − 2(H − P).
            decimal h = last.High ?? last.Ask, l = last.Low ?? last.Bid, c = last.Close ?? last.Bid, p = (h + l + c) / 3;
            return Task.FromResult(new PivotTableCalc { RateDate = last.RateDate, Pivot = p, R1 = 2 * p - l, S1 = 2 * p - h, R2 = p + h - l, S2 = p - h + l, R3 = h + 2 * (p - l), S3 = l - 2 * (h - p) });
        }

        public async Task<StrategyCalcResponse> CalcStrategy(StrategyCalcRequest request)
        {
            var spot = (await Live(request.CurrencyName).ConfigureAwait(false)).FirstOrDefault(r => r.Month == 0);
            if (spot == null) { return null; }
            // The grid spans mid ± Levels·Step in 2·Levels + 1 points: Levels 2, Step 0.5 around
            // 83 gives 82 to 84. A long call at 83 with premium 0.2 pays 0.8 at 84. A negative
            // Levels makes Enumerable.Range throw.
            var mid = (spot.Bid + spot.Ask) / 2;
            // Payoff at expiry = Σ quantity × (max(0, S − K) for a call or max(0, K − S) for a put − premium).
            var payoffs = Enumerable.Range(-request.Levels, 2 * request.Levels + 1).Select(i => mid + i * request.Step)
                .Select(s => new KeyValuePair<decimal, decimal>(s, request.Legs.Sum(l => l.Quantity * (Math.Max(0, l.OptionType == OptionType.Call ? s - l.Strike : l.Strike - s) - l.Premium))))
                .ToList();
            return new StrategyCalcResponse { Spot = mid, Payoffs = payoffs };
        }
    }
}
