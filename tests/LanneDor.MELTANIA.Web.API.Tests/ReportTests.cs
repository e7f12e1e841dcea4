/*
 * Report tests against a small fixed book. Book creates a new tenant user and stores banks,
 * orders, an invoice, forwards, an option, deliveries, a cancellation, a payment and a borrowing
 * for that tenant. Most dates are fixed in 2026, so period filters give the same answer on any
 * day; forward maturities follow today so the forwards stay live. LiveRates writes USD and EUR
 * live rates to the cache for the dashboard test. The usd and eur fields are set inside Book, so
 * it must run before requests that use them.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.DataAccessObjects;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.Web.API.Tests
{
    [Collection("api")]
    public class ReportTests
    {
        private readonly ApiFactory api;
        /// <summary>
        /// Currency ids read from seeded data in Book; they are 0 until Book runs.
        /// </summary>
        private int usd, eur;

        public ReportTests(ApiFactory factory)
        {
            api = factory;
        }

        /// <summary>
        /// Fixed year 2026 for every booked date.
        /// </summary>
        private static DateTime D(int month, int day) => new(2026, month, day);

        /// <summary>
        /// A new tenant's book: USD export order 1000 (300 invoiced, 100 paid), 400 of a USD forward of 600 at 85 allocated to it,
        /// 200 delivered at 84 on 31 March, 100 cancelled at 86 on 1 April; USD import order 200; EUR option 400 at 92; USD borrowing 250.
        /// </summary>
        private async Task<string> Book(string modules = "Reports")
        {
            static Guid N() => Guid.NewGuid();
            // The modules string decides which report routes the token may call: Reports by
            // default, Dashboard in one test.
            var (token, tenant, _) = await api.NewTenantUser(UserRole.Standard, modules);
            using var scope = api.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MeltaniaContext>();
            usd = db.Currencies.First(c => c.CurrencyCode == "USD").CurrencyId;
            eur = db.Currencies.First(c => c.CurrencyCode == "EUR").CurrencyId;
            var bank = new Bank { BankGuid = N(), BankName = "Alpha", ForwardLimit = 100000, BorrowingLimit = 500000 };
            var order = new Order { OrderGuid = N(), ContractType = ContractType.Export, OrderDate = D(1, 15), DueDate = D(3, 31), CurrencyId = usd, OrderValue = 1000 };
            var invoice = new Invoice { InvoiceGuid = N(), OrderGuid = order.OrderGuid, ContractType = ContractType.Export, InvoiceDate = D(2, 1), CurrencyId = usd, InvoiceValue = 300 };
            // The maturity is relative to today, so the forward is still open and is marked to a
            // live forward month.
            var forward = new Forward { ForwardGuid = N(), BankGuid = bank.BankGuid, ForwardType = ForwardType.Forward, ContractType = ContractType.Export, DealDate = D(1, 20), MaturityDate = DateTime.Today.AddMonths(2), CurrencyId = usd, ForwardAmount = 600, ForwardRate = 85 };
            db.AddRange(bank, order, invoice, forward,
                new Order { OrderGuid = N(), ContractType = ContractType.Import, OrderDate = D(4, 1), CurrencyId = usd, OrderValue = 200 },
                new Forward { ForwardGuid = N(), BankGuid = bank.BankGuid, ForwardType = ForwardType.Option, ContractType = ContractType.Export, DealDate = D(2, 12), MaturityDate = DateTime.Today.AddMonths(1), CurrencyId = eur, ForwardAmount = 400, ForwardRate = 92 },
                new ForwardItem { ForwardItemGuid = N(), ForwardGuid = forward.ForwardGuid, OrderGuid = order.OrderGuid, Amount = 400 },
                new Utilisation { UtilisationGuid = N(), ForwardGuid = forward.ForwardGuid, InvoiceGuid = invoice.InvoiceGuid, UtilisationDate = D(3, 31), Amount = 200, Rate = 84 },
                new Cancellation { CancellationGuid = N(), ForwardGuid = forward.ForwardGuid, CancellationDate = D(4, 1), Amount = 100, Rate = 86 },
                new RemittancePayment { RemittancePaymentGuid = N(), InvoiceGuid = invoice.InvoiceGuid, RemittancePaymentType = RemittancePaymentType.Remittance, ContractType = ContractType.Export, PaymentDate = D(3, 31), CurrencyId = usd, RemittancePaymentValue = 100 },
                new Borrowing { BorrowingGuid = N(), BankGuid = bank.BankGuid, Category = TransactionType.PCFC, ContractType = ContractType.Export, BorrowingDate = D(2, 5), CurrencyId = usd, Amount = 250, ExchangeRate = 84 });
            // Stamps every tracked entity with the new tenant. It must come after AddRange and
            // before SaveChanges, or rows would save without their tenant.
            db.ChangeTracker.Entries<Entity>().ToList().ForEach(e => e.Entity.MasterCompanyGuid = tenant);
            db.SaveChanges();
            return token;
        }

        /// <summary>Live rates as the rate service writes them; the bid rises 0.1 a month.</summary>
        private void LiveRates()
        {
            // Thirteen months for each pair. USD month 3 has bid 84 + 0.3 = 84.3 and ask 84.5; EUR
            // month 2 has bid 91.2.
            var rates = new[] { ("USDINR", 84m), ("EURINR", 91m) }.SelectMany(p => Enumerable.Range(0, 13)
                .Select(m => new ForexRate { CurrencyName = p.Item1, Month = m, Bid = p.Item2 + m / 10m, Ask = p.Item2 + m / 10m + 0.2m, RateDate = DateTime.Today })).ToList();
            var setting = api.Services.GetRequiredService<AppSetting>();
            // Overwrites whatever is under the live-rate key, including rates other test classes
            // wrote there.
            new CacheHelper(api.Services.GetRequiredService<IDistributedCache>()).Set(setting.LiveRateKey, JsonConvert.SerializeObject(rates, Helper.GetJsonSettings()));
        }

        /// <summary>
        /// Posts an empty object when no request is given.
        /// </summary>
        private Task<JToken> Report(string token, string route, object request = null) => api.Post(token, "/api/report/" + route, request ?? new { });

        /// <summary>
        /// Single throws unless exactly one point has this label and group. A null group matches
        /// only points whose Group is null.
        /// </summary>
        private static decimal Point(JToken chart, string label, string group = null) => (decimal)chart.Single(p => (string)p["Label"] == label && (string)p["Group"] == group)["Value"];

        [Fact]
        public async Task RegistersTakeOutstandingFromCalcAndCutAtThePeriodEnd()
        {
            var token = await Book();
            // Both outstanding report types must agree: 600 − 200 delivered − 100 cancelled = 300.
            foreach (var type in new[] { ReportType.CM_FORWARD_OUTSTANDING, ReportType.CMFORWARD_OUTSTANDING })
            {
                var forwards = await Report(token, "getforwardreport", new { ReportType = type, CurrencyId = usd });
                Assert.Equal(300m, (decimal)forwards.Single()["OutstandingAmount"]);
            }
            // The delivery on 31 March falls inside a To date of 31 March and outside a From date
            // of 1 April.
            Assert.Single(await Report(token, "getforwardreport", new { ReportType = ReportType.CM_FORWARD_UTILISED, ToDate = D(3, 31) }));
            Assert.Empty(await Report(token, "getforwardreport", new { ReportType = ReportType.CM_FORWARD_UTILISED, FromDate = D(4, 1) }));
            // Both date bounds are inclusive, so a range of one day finds the cancellation of 1
            // April.
            Assert.Single(await Report(token, "getforwardreport", new { ReportType = ReportType.CM_FORWARD_CANCELLATIONS, FromDate = D(4, 1), ToDate = D(4, 1) }));
            // 300 invoiced − 100 paid = 200.
            Assert.Equal(200m, (decimal)(await Report(token, "getorderreport", new { ReportType = ReportType.INVOICE_OUTSTANDING })).Single()["OutstandingValue"]);
            var total = await Report(token, "gettransactiontotal", new { ToDate = D(3, 31) });
            // The import order dated 1 April is after the cut, so order outstanding is 1000 − 300
            // invoiced = 700.
            Assert.Equal((700m, 200m, 700m, 250m), ((decimal)total["OrderOutstanding"], (decimal)total["InvoiceOutstanding"], (decimal)total["ForwardOutstanding"], (decimal)total["BorrowingOutstanding"]));
        }

        [Fact]
        public async Task OrderHedgeAndMisReportsSetOrdersAgainstTheirForwards()
        {
            var token = await Book();
            // This route returns its JSON as a string, so the token is cast to string and parsed a
            // second time.
            var orders = JArray.Parse((string)await Report(token, "getorderhedgereport", new { ContractType = ContractType.Export, CurrencyId = usd }));
            // 400 is the forward amount allocated to the order; 700 is 1000 less 300 invoiced.
            Assert.Equal((1000m, 400m, 700m), ((decimal)orders.Single()["OrderValue"], (decimal)orders.Single()["HedgedValue"], (decimal)orders.Single()["OutstandingValue"]));
            var summary = JArray.Parse((string)await Report(token, "getorderhedgereportsummary"));
            Assert.Equal((800m, 400m), (Point(summary, "USD", "Exposure"), Point(summary, "USD", "Hedged")));
            var mis = (await Report(token, "getmisreport", new { CurrencyId = usd, ContractType = ContractType.Export })).Single();
            // 300 left after 200 delivered and 100 cancelled; the effective rate is the deal rate
            // 85.
            Assert.Equal((600m, 300m, 200m, 85m), ((decimal)mis["ForwardAmount"], (decimal)mis["OutstandingAmount"], (decimal)mis["UtilisedAmount"], (decimal)mis["EffectiveRate"]));
        }

        [Fact]
        public async Task ExposureChartsSumOrdersByPeriodWithinTheCurrency()
        {
            var token = await Book();
            var usdOnly = await Report(token, "getordersbycurrency", new { CurrencyId = usd });
            // Each point is flattened to label:group:value. January's export and April's import
            // sit in separate months.
            Assert.Equal(new[] { "2026-01:USD:1000", "2026-04:USD:200" }, usdOnly["Months"].Select(p => $"{p["Label"]}:{p["Group"]}:{(decimal)p["Value"]}"));
            // Only the January order falls in Q1.
            Assert.Equal(1000m, Point(usdOnly["Quarters"], "2026-Q1", "USD"));
            // Orders with no client are grouped under "Unassigned".
            Assert.Equal(1000m, Point(await Report(token, "getordersbyclient", new { CurrencyId = usd, ContractType = ContractType.Export }), "Unassigned", "USD"));
        }

        [Fact]
        public async Task HedgeBankAndResultChartsNetImportsAndMarkToLiveForwards()
        {
            var token = await Book("Dashboard");
            // Live rates must be cached before the chart calls. The ratio below is 300 / 700 =
            // 42.857…, shown rounded to 42.86.
            LiveRates();
            // USD: exposure 700 + 200 - 200 (import), hedged 300; EUR: 0 against 400.
            Assert.Equal(42.86m, Point(await Report(token, "gethedgeratio"), "USD"));
            // The USD forward marks to the month-3 bid 84.3, the EUR option to the month-2 bid 91.2.
            var mtm = (await Report(token, "getcurrencywisehedgemtm"))["Data"];
            // USD: (85 − 84.3) × 300 outstanding = 210. EUR: (92 − 91.2) × 400 = 320.
            Assert.Equal((210m, 320m), (Point(mtm.Single(g => (string)g["Label"] == "USD")["Data"], "Forward", "Export"), Point(mtm.Single(g => (string)g["Label"] == "EUR")["Data"], "Option", "Export")));
            var limits = await Report(token, "getforwardmtmlimitbybank");
            // 210 + 320 = 530 against the bank's forward limit.
            Assert.Equal((530m, 100000m), (Point(limits, "Alpha", "MTM"), Point(limits, "Alpha", "Limit")));
            // 250 borrowed at 84 is 21000 in rupees.
            Assert.Equal(21000m, Point(await Report(token, "getborowingoutstandinglimitbybank"), "Alpha", "Outstanding"));
            // Realised: (85 - 84) x 200 delivered and (85 - 86) x 100 cancelled.
            var result = await Report(token, "gettreasurygainloss");
            // Realised 200 − 100 = 100, unrealised is the 530 MTM, and the total is 630.
            Assert.Equal((100m, 530m, 630m), ((decimal)result["Realised"], (decimal)result["Unrealised"], (decimal)result["Total"]));
            // The data is grouped by currency, then by quarter and transaction type.
            var cash = (await Report(token, "getcashflowdata", new { DateType = YearType.QUARTERLY }))["Data"].Single(g => (string)g["Label"] == "USD")["Data"];
            // The borrowing dated 5 February falls in 2026-Q1.
            Assert.Equal((900m, 250m), (Point(cash, "2026-Q1", "Export"), Point(cash, "2026-Q1", "Borrowing")));
        }

        [Fact]
        public async Task ReportsNeedTheReportsOrDashboardModule()
        {
            var (token, _, _) = await api.NewTenantUser(UserRole.Standard, "Transactions");
            // A user with only the Transactions module is refused report routes.
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Client(token).PostAsJsonAsync("/api/report/gettransactiontotal", new { })).StatusCode);
        }
    }
}
