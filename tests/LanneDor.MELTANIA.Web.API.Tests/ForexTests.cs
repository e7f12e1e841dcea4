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
        private const string Pair = "XTSINR";
        private static readonly DateTime Today = DateTime.Today;
        private readonly ApiFactory api;

        public ForexTests(ApiFactory factory)
        {
            api = factory;
        }

        private static DateTime MonthEnd(int month) => new DateTime(Today.Year, Today.Month, 1).AddMonths(month + 1).AddDays(-1);

        /// <summary>
        /// What the feed writes: live spot 80.00/80.10 and month m at spot + m; a history day d back closing at
        /// 81 + (d − 1)/10 (ask 0.1 above), high 3 above, low at the close.
        /// </summary>
        private async Task<string> Feed(string key = null)
        {
            using var scope = api.Services.CreateScope();
            var live = Enumerable.Range(0, 13).Select(m => new ForexRate { CurrencyName = Pair, Month = m, Bid = 80 + m, Ask = 80.1m + m, RateDate = Today });
            key ??= scope.ServiceProvider.GetRequiredService<AppSetting>().LiveRateKey;
            new CacheHelper(scope.ServiceProvider.GetRequiredService<IDistributedCache>()).Set(key, JsonConvert.SerializeObject(live, Helper.GetJsonSettings()));
            var db = scope.ServiceProvider.GetRequiredService<MeltaniaContext>();
            if (!db.ForexRates.Any(r => r.CurrencyName == Pair))
            {
                db.ForexRates.AddRange(Enumerable.Range(1, 60).Select(d => 81 + (d - 1) / 10m).Select((c, i) => new ForexRate
                { CurrencyName = Pair, RateDate = Today.AddDays(-i - 1), Bid = c, Ask = c + 0.1m, Open = c, High = c + 3, Low = c, Close = c }));
                db.SaveChanges();
            }
            return (await api.NewTenantUser(UserRole.Standard)).Token;
        }

        [Fact]
        public async Task LiveRateNeedsTheApiKey()
        {
            await Feed("xts-live");
            var client = api.Client();
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/liverate/getliverates/xts-live")).StatusCode);
            client.DefaultRequestHeaders.Add("api-key", "<api-key>");
            Assert.Equal(13, JArray.Parse(await client.GetStringAsync("/api/liverate/getliverates/xts-live")).Count);
            Assert.Equal("[]", await client.GetStringAsync("/api/liverate/getliverates/xts-nothing"));
        }

        [Fact]
        public async Task RatesReadWhatTheFeedWrote()
        {
            var token = await Feed();
            Assert.Equal(13, (await api.Get(token, "/api/forex/getliverates?Draw=4"))["Data"].Count());
            var top = await api.Post(token, "/api/forex/gettoplivefwdrates", new { Params = new[] { "XTS", "3" } });
            Assert.Equal(new[] { 1, 2, 3 }, top["Data"].Select(r => (int)r["Month"]));
            Assert.Equal(80m, (await api.Get(token, "/api/forex/getliverate/XTSINR"))["Bid"]);
            Assert.Equal(84m, (await api.Get(token, "/api/forex/getlivemefwdrate/XTSINR/4"))["Bid"]);
            var week = await api.Get(token, "/api/forex/getspotrates/XTSINR/WEEK");
            Assert.Equal(Enumerable.Range(1, 7).Select(d => Today.AddDays(-d)).Reverse(), week.Select(r => (DateTime)r["RateDate"]));

            await api.Post(token, "/api/account/saveuserdata", new { UserDataType = UserDataType.Ticker, Data = "XTSINR" });
            Assert.Equal("XTSINR", (string)(await api.Get(token, "/api/forex/getusertickerdata")).Single()["Data"]);
        }

        [Fact]
        public async Task ForwardPointsInterpolateBetweenMonthEnds()
        {
            var token = await Feed();
            var days = (MonthEnd(2) - MonthEnd(1)).Days;
            var rates = (await api.Post(token, "/api/forex/calcforwardrate", new[] { new { CurrencyName = "XTS", Date = MonthEnd(3) }, new { CurrencyName = "XTS", Date = MonthEnd(1).AddDays(10) } }))["Data"];
            Assert.Equal(83.1m, (decimal)rates[0]["Ask"]);
            Assert.Equal(81 + 10m / days, (decimal)rates[1]["Bid"], 10);

            var edc = await api.Get(token, $"/api/forex/calcedcpremuim/XTSINR/Export/{MonthEnd(2):yyyy-MM-dd}");
            Assert.Equal(2m, (decimal)edc["Premium"]);
            // A sold forward at 85 is bought back at the month-end ask of 81.10.
            var mtm = await api.Post(token, "/api/forex/calcfuturemtm", new { CurrencyName = "XTS", ContractType = ContractType.Export, Contracts = new[] { new { MaturityDate = MonthEnd(1), Amount = 1000, Rate = 85 } } });
            Assert.Equal(3900m, (decimal)mtm["TotalMTM"]);
        }

        [Fact]
        public async Task OptionPremiumsKeepPutCallParityAndStrategyPaysOff()
        {
            var token = await Feed();
            var o = await api.Post(token, "/api/forex/calcoptionrate", new { CurrencyName = "XTS", Strike = 81, ExpiryDate = Today.AddDays(73), Volatility = 10, DomesticRate = 7, ForeignRate = 5 });
            double t = 73 / 365.0, s = 80.05;
            Assert.Equal(s * Math.Exp(-0.05 * t) - 81 * Math.Exp(-0.07 * t), (double)o["CallPremium"] - (double)o["PutPremium"], 9);
            Assert.Equal(Math.Exp(-0.05 * t), (double)o["CallDelta"] - (double)o["PutDelta"], 9);

            // A bull call spread: bought 80 at 1, sold 81 at 0.4: capped at 0.4, losing at most 0.6.
            var legs = new[] { new { OptionType = OptionType.Call, Strike = 80, Premium = 1m, Quantity = 1 }, new { OptionType = OptionType.Call, Strike = 81, Premium = 0.4m, Quantity = -1 } };
            var payoffs = (await api.Post(token, "/api/forex/calcstrategy", new { CurrencyName = "XTS", Step = 1, Levels = 2, Legs = legs }))["Payoffs"];
            Assert.Equal(new[] { -0.6m, -0.6m, -0.55m, 0.4m, 0.4m }, payoffs.Select(p => (decimal)p["Value"]));
        }

        [Fact]
        public async Task PivotLevelsComeFromTheLastStoredDay()
        {
            var token = await Feed();
            // H 84, L 81, C 81: P = 82.
            var p = await api.Get(token, "/api/forex/calcpivottable/XTS");
            Assert.Equal(new[] { 82m, 83, 85, 86, 80, 79, 77 }, new[] { "Pivot", "R1", "R2", "R3", "S1", "S2", "S3" }.Select(k => (decimal)p[k]));
        }

        [Fact]
        public async Task HedgeCalculatorsUseHistoryAndForwards()
        {
            var token = await Feed();
            var back = await api.Post(token, "/api/forex/calcbacktesting", new { CurrencyName = "XTS", FromDate = Today.AddDays(-31), ToDate = Today, Amount = 1000, ContractType = ContractType.Export });
            Assert.Equal(3000m, (decimal)back.Last()["GainLoss"]);

            var hedge = await api.Post(token, "/api/forex/calcadditionalhedgecalc", new { CurrencyName = "XTS", ContractType = ContractType.Import, HedgeRatio = 75, Exposures = new[] { new { Month = 1, Exposure = 1000, Hedged = 500 }, new { Month = 2, Exposure = 1000, Hedged = 900 } } });
            Assert.Equal(new[] { 250m, 0 }, hedge.Select(h => (decimal)h["AdditionalHedge"]));
            Assert.Equal(81.1m, (decimal)hedge[0]["ForwardRate"]);
        }

        [Fact]
        public async Task PerformanceRealisationReadsAnUploadedWorkbook()
        {
            var token = await Feed();
            var workbook = new XSSFWorkbook();
            var sheet = workbook.CreateSheet();
            string[][] rows = { new[] { "Date", "CurrencyName", "ContractType", "Amount", "RealisedRate" }, new[] { Today.AddDays(-2).ToString("yyyy-MM-dd"), "XTS", "Import", "100", "81.5" } };
            for (var r = 0; r < rows.Length; r++) { var row = sheet.CreateRow(r); for (var c = 0; c < 5; c++) { row.CreateCell(c).SetCellValue(rows[r][c]); } }
            var stream = new MemoryStream();
            workbook.Write(stream, true);
            var form = new MultipartFormDataContent { { new ByteArrayContent(stream.ToArray()), "file", "rates.xlsx" } };
            var response = await api.Client(token).PostAsync("/api/forex/calcperformancerealisation", form);
            var row0 = JArray.Parse(await response.Content.ReadAsStringAsync()).Single();
            // Bought at 81.50 when the day's ask was 81.20: 30 worse.
            Assert.Equal(81.2m, (decimal)row0["MarketRate"]);
            Assert.Equal(-30m, (decimal)row0["GainLoss"]);
        }
    }
}
