/*
 * Integration tests for the forex endpoints, all built on one fixed set of rates. Each test first
 * calls Feed, which writes thirteen live monthly rates for XTSINR into the distributed cache. On
 * the first call against the shared database it also stores sixty days of history, and it returns
 * a token for a new standard user. The assertions then recompute, from those numbers, the expected
 * spot and forward rates, interpolated forward points, option parity, pivot levels, hedge figures
 * and the result of an uploaded workbook.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.XSSF.UserModel;
using Xunit;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.DataAccessObjects;

namespace LanneDor.MELTANIA.Web.API.Tests
{
    [Collection("api")]
    public class ForexTests
    {
        /// <summary>
        /// Pair is the name stored on rate rows, and X is the code posted to the calculation
        /// routes. L ends in "xts-", so L + "live" reads the cache entry that Feed("xts-live")
        /// wrote.
        /// </summary>
        private const string Pair = "XTSINR", X = "XTS", F = "/api/forex/", L = "/api/liverate/getliverates/xts-";
        /// <summary>
        /// Captured once for the class, so Feed and every assertion use the same date even if a run
        /// crosses midnight.
        /// </summary>
        private static readonly DateTime Today = DateTime.Today;
        private readonly ApiFactory api;

        public ForexTests(ApiFactory factory)
        {
            api = factory;
        }

        /// <summary>
        /// Last day of the month that lies `month` months after the previous one: in March,
        /// MonthEnd(1) is 31 March and MonthEnd(3) is 31 May, while MonthEnd(0) is the end of
        /// February.
        /// </summary>
        private static DateTime MonthEnd(int month) => new DateTime(Today.Year, Today.Month, 1).AddMonths(month).AddDays(-1);

        // Live: spot 80/80.1, month m at spot + m. History, i + 1 days back: bid, low, close 81 + i/10; ask + 0.1, high + 3.
        private async Task<string> Feed(string key = null)
        {
            // The scope owns the scoped database context and disposes it once seeding is done.
            using var scope = api.Services.CreateScope();
            var sp = scope.ServiceProvider;
            var live = Enumerable.Range(0, 13).Select(m => new ForexRate { CurrencyName = Pair, Month = m, Bid = 80 + m, Ask = 80.1m + m, RateDate = Today });
            // When no key is passed, the rates go under the configured live-rate key, the one the
            // authenticated forex routes read in these tests.
            key ??= sp.GetRequiredService<AppSetting>().LiveRateKey;
            new CacheHelper(sp.GetRequiredService<IDistributedCache>()).Set(key, JsonConvert.SerializeObject(live, Helper.GetJsonSettings()));
            var db = sp.GetRequiredService<MeltaniaContext>();
            // The database is shared by the whole collection, so history is added only once; a
            // later Feed skips this and does not create duplicate days.
            if (!db.ForexRates.Any(r => r.CurrencyName == Pair))
            {
                // i = 0 is yesterday, with close 81 and high 84. Seven days back is i = 6, giving
                // 81.6.
                db.ForexRates.AddRange(Enumerable.Range(0, 60).Select(i => 81 + i / 10m).Select((c, i) => new ForexRate
                { CurrencyName = Pair, RateDate = Today.AddDays(-i - 1), Bid = c, Ask = c + 0.1m, High = c + 3, Low = c, Close = c }));
                db.SaveChanges();
            }
            // A new tenant user per test keeps user data such as saved tickers apart between
            // tests.
            return (await api.NewTenantUser(UserRole.Standard)).Token;
        }

        [Fact]
        public async Task LiveRateNeedsTheApiKey()
        {
            await Feed("xts-live");
            var client = api.Client();
            // Without the api-key header, the live-rate route refuses the request.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(L + "live")).StatusCode);
            client.DefaultRequestHeaders.Add("api-key", "<api-key>");
            Assert.Equal(13, JArray.Parse(await client.GetStringAsync(L + "live")).Count);
            // A key with nothing cached gives an empty JSON array rather than an error.
            Assert.Equal("[]", await client.GetStringAsync(L + "nothing"));
        }

        [Fact]
        public async Task RatesReadWhatTheFeedWrote()
        {
            var token = await Feed();
            Assert.Equal(13, (await api.Get(token, F + "getliverates"))["Data"].Count());
            // Asks for the top three forward months, so only months 1 to 3 come back and spot
            // month 0 is left out.
            var top = await api.Post(token, F + "gettoplivefwdrates", new { Params = new[] { "XTS", "3" } });
            Assert.Equal(new[] { 1, 2, 3 }, top["Data"].Select(r => (int)r["Month"]));
            Assert.Equal(80m, (await api.Get(token, F + "getliverate/XTSINR"))["Bid"]);
            // Month 4 bid is 80 + 4 = 84.
            Assert.Equal(84m, (await api.Get(token, F + "getlivemefwdrate/XTSINR/4"))["Bid"]);
            var week = await api.Get(token, F + "getspotrates/XTSINR/WEEK");
            // WEEK returns the seven history days from seven days back to yesterday, oldest first.
            // Today has no history row.
            Assert.Equal(Enumerable.Range(1, 7).Select(d => Today.AddDays(-d)).Reverse(), week.Select(r => (DateTime)r["RateDate"]));

            await api.Post(token, "/api/account/saveuserdata", new { UserDataType = UserDataType.Ticker, Data = "XTSINR" });
            Assert.Equal("XTSINR", (string)(await api.Get(token, F + "getusertickerdata")).Single()["Data"]);
        }

        [Fact]
        public async Task ForwardPointsInterpolateBetweenMonths()
        {
            var token = await Feed();
            // The first date falls exactly on a month end; the second falls ten days after
            // MonthEnd(1), between months 1 and 2.
            var rates = (await api.Post(token, F + "calcforwardrate", new[] { new { CurrencyName = X, Date = MonthEnd(3) }, new { CurrencyName = X, Date = MonthEnd(1).AddDays(10) } }))["Data"];
            // At MonthEnd(3) the month-3 ask applies unchanged: 80.1 + 3 = 83.1.
            Assert.Equal(83.1m, (decimal)rates[0]["Ask"]);
            // Linear in days between the month-1 bid 81 and the month-2 bid 82. For a 30-day month
            // that gives 81 + 10/30 = 81.3333…; compared to 10 decimal places.
            Assert.Equal(81 + 10m / (MonthEnd(2) - MonthEnd(1)).Days, (decimal)rates[1]["Bid"], 10);

            var edc = await api.Get(token, $"{F}calcedcpremuim/XTSINR/Export/{MonthEnd(2):yyyy-MM-dd}");
            // 2 is the gap between the month-2 rate and spot, 82 against 80.
            Assert.Equal(2m, (decimal)edc["Premium"]);
            // Sold at 85, bought back at 81.10.
            var mtm = await api.Post(token, F + "calcfuturemtm", new { CurrencyName = X, ContractType = ContractType.Export, Contracts = new[] { new { MaturityDate = MonthEnd(1), Amount = 1000, Rate = 85 } } });
            // (85 − 81.1) × 1000 = 3900, where 81.1 is the month-1 ask.
            Assert.Equal(3900m, (decimal)mtm["TotalMTM"]);
        }

        [Fact]
        public async Task OptionsKeepPutCallParity()
        {
            var token = await Feed();
            var o = await api.Post(token, F + "calcoptionrate", new { CurrencyName = X, Strike = 81, ExpiryDate = Today.AddDays(73), Volatility = 10, DomesticRate = 7, ForeignRate = 5 });
            // 73 days is 0.2 of a 365-day year.
            var t = 73 / 365.0;
            // Call minus put must equal S·e^(−rf·t) − K·e^(−rd·t). Here S = 80.05 is the mid of
            // 80/80.1, rf = 5% and rd = 7%; compared to 9 digits.
            Assert.Equal(80.05 * Math.Exp(-0.05 * t) - 81 * Math.Exp(-0.07 * t), (double)o["CallPremium"] - (double)o["PutPremium"], 9);

            // Bull call spread: bought 80 at 1, sold 81 at 0.4.
            var legs = new[] { new { OptionType = OptionType.Call, Strike = 80, Premium = 1m, Quantity = 1 }, new { OptionType = OptionType.Call, Strike = 81, Premium = 0.4m, Quantity = -1 } };
            var payoffs = await api.Post(token, F + "calcstrategy", new { CurrencyName = X, Step = 1, Levels = 2, Legs = legs });
            // The net premium is 0.6, and the levels are the mid 80.05 ± 1 and ± 2. At 80.05 the
            // result is 0.05 − 0.6 = −0.55. At 81.05 it is 1.05 − 0.05 − 0.6 = 0.4, and above 81
            // the payoff stays flat at 0.4.
            Assert.Equal(new[] { -0.6m, -0.6m, -0.55m, 0.4m, 0.4m }, payoffs["Payoffs"].Select(p => (decimal)p["Value"]));
        }

        [Fact]
        public async Task PivotLevelsOfTheLastDay()
        {
            var token = await Feed();
            // H 84, L 81, C 81: P = 82.
            var p = await api.Get(token, F + "calcpivottable/XTS");
            // Classic pivots from yesterday's row. R1 = 2P − L = 83 and S1 = 2P − H = 80. R2 = P +
            // (H − L) = 85 and S2 = 79. R3 = H + 2(P − L) = 86 and S3 = L − 2(H − P) = 77.
            Assert.Equal(new[] { 82m, 83, 85, 86, 80, 79, 77 }, new[] { "Pivot", "R1", "R2", "R3", "S1", "S2", "S3" }.Select(k => (decimal)p[k]));
        }

        [Fact]
        public async Task HedgeCalculators()
        {
            var token = await Feed();
            var back = await api.Post(token, F + "calcbacktesting", new { CurrencyName = X, FromDate = Today.AddDays(-31), ToDate = Today, Amount = 1000, ContractType = ContractType.Export });
            // Consistent with 1000 × (84 − 81): the bid 31 days back against yesterday's bid.
            Assert.Equal(3000m, (decimal)back.Last()["GainLoss"]);

            var hedge = await api.Post(token, F + "calcadditionalhedgecalc", new { CurrencyName = X, ContractType = ContractType.Import, HedgeRatio = 75, Exposures = new[] { new { Month = 1, Exposure = 1000, Hedged = 500 }, new { Month = 2, Exposure = 1000, Hedged = 900 } } });
            // 75% of each exposure is 750. Month 1 needs 750 − 500 = 250 more; month 2 is already
            // over-hedged at 900, so it gets 0 rather than a negative amount.
            Assert.Equal(new[] { 250m, 0 }, hedge.Select(h => (decimal)h["AdditionalHedge"]));
            // An import hedge uses the month-1 ask, 81.1.
            Assert.Equal(81.1m, (decimal)hedge[0]["ForwardRate"]);
        }

        [Fact]
        public async Task PerformanceRealisationOfAWorkbook()
        {
            var token = await Feed();
            var book = new XSSFWorkbook();
            var sheet = book.CreateSheet();
            // A header row and one data row, joined by '|' and then split again.
            var rows = $"Date,CurrencyName,ContractType,Amount,RealisedRate|{Today.AddDays(-2):yyyy-MM-dd},XTS,Import,100,81.5".Split('|');
            for (var r = 0; r < 2; r++) { var row = sheet.CreateRow(r); var c = 0; foreach (var text in rows[r].Split(',')) { row.CreateCell(c++).SetCellValue(text); } }
            var stream = new MemoryStream();
            // Passing true keeps the MemoryStream open, so ToArray below still works.
            book.Write(stream, true);
            var response = await api.Client(token).PostAsync(F + "calcperformancerealisation", new MultipartFormDataContent { { new ByteArrayContent(stream.ToArray()), "file", "r.xlsx" } });
            var result = JArray.Parse(await response.Content.ReadAsStringAsync())[0];
            // Bought at 81.50 when the day's ask was 81.20.
            Assert.Equal(81.2m, (decimal)result["MarketRate"]);
            // (81.2 − 81.5) × 100 = −30; 81.2 is the ask two days back, 81.1 + 0.1.
            Assert.Equal(-30m, (decimal)result["GainLoss"]);
        }
    }
}
