/*
 * Tests for the transaction routes. Each test first calls Setup, which creates a tenant user,
 * keeps its token and tenant, and stores a Company with this instance's fixed id plus any given
 * rows, all stamped with that tenant. Every request goes through Send with that token. Save posts
 * to save{kind} and reads back {kind}Guid; Order, Payment and Borrowing fill in fixed defaults for
 * that call. Tests then check how invoices, forwards, utilisations, transfers and split payments
 * change the computed outstanding figures.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.DataAccessObjects;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.Web.API.Tests
{
    [Collection("api")]
    public class TransactionTests
    {
        private readonly ApiFactory api;
        private string token;
        /// <summary>
        /// The company id is new for each test instance and is reused by every helper body.
        /// </summary>
        private Guid tenant, company = Guid.NewGuid();

        public TransactionTests(ApiFactory factory)
        {
            api = factory;
        }

        private async Task Setup(params Entity[] rows)
        {
            (token, tenant, _) = await api.NewTenantUser();
            using var scope = api.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MeltaniaContext>();
            // The company is added first, and every row, company included, is stamped with the new
            // tenant before saving.
            db.AddRange(rows.Prepend(new Company { CompanyGuid = company, CompanyName = "Trading" }).Select(r => { r.MasterCompanyGuid = tenant; return r; }));
            db.SaveChanges();
        }

        /// <summary>
        /// Uses the token from Setup, so Setup must run before any request.
        /// </summary>
        private Task<JToken> Send(HttpMethod m, string url, object body = null) => api.Send(api.Client(token), m, "/api/transaction/" + url, body);

        private Task<JToken> Get(string url) => Send(HttpMethod.Get, url);
        private Task<JToken> Post(string url, object body) => Send(HttpMethod.Post, url, body);
        private Task<JToken> Delete(string url) => Send(HttpMethod.Delete, url);
        private static string[] Of(JToken list, string f) => list.Select(x => (string)x[f]).ToArray();

        /// <summary>
        /// Matches the returned id case-insensitively, since kind is lower case, for example
        /// "order" against "OrderGuid"; the result is null if the field is absent.
        /// </summary>
        private async Task<Guid?> Save(string kind, object body) =>
            (Guid?)((JObject)await Post("save" + kind, body)).GetValue(kind + "Guid", StringComparison.OrdinalIgnoreCase);

        private Task<Guid?> Order(decimal value, string no = "E", object[] shipments = null) =>
            Save("order", new { CompanyGuid = company, ContractType = 1, OrderNo = no, OrderDate = "2026-01-10", CurrencyId = 1, OrderValue = value, Shipments = shipments });

        private Task<Guid?> Payment(RemittancePaymentType type, decimal value, Guid? order = null, Guid? invoice = null, Guid? borrowing = null, object[] children = null) =>
            Save("remittancepayment", new { CompanyGuid = company, RemittancePaymentType = type, CurrencyId = 1, RemittancePaymentValue = value,
                OrderGuid = order, InvoiceGuid = invoice, BorrowingGuid = borrowing, Children = children });

        /// <summary>
        /// Transfers are dated 15 March and others 15 January, which the list by date of 1 February
        /// relies on.
        /// </summary>
        private Task<Guid?> Borrowing(string no, decimal amount, Guid? transfer = null) =>
            Save("borrowing", new { CompanyGuid = company, Category = 1, ContractType = 1, LoanNo = no, BorrowingDate = transfer == null ? "2026-01-15" : "2026-03-15", CurrencyId = 1, Amount = amount, TransferBorrowingGuid = transfer });

        [Fact]
        public async Task LookupsListCompanyMasterData()
        {
            await Setup(new Client { CompanyGuid = company, ClientType = ClientType.Buyer, ClientName = "Buyer" },
                new Client { CompanyGuid = company, ClientType = ClientType.Supplier },
                new Bank { CompanyGuid = company, BankName = "Bank" });
            Assert.Contains("Trading", Of(await Get("getcompanylist"), "CompanyName"));
            // The client-type filter leaves only the buyer, not the supplier.
            Assert.Equal(new[] { "Buyer" }, Of(await Get($"getclients/{company}/1"), "ClientName"));
            Assert.Equal(new[] { "Bank" }, Of(await Get($"getbanks/{company}"), "BankName"));
            // The only user in the new tenant is the one Setup created.
            Assert.Single(await Get("getusers"));
        }

        [Fact]
        public async Task OrderIsSavedAndDeletedWithShipments()
        {
            await Setup();
            var order = await Order(1000, "EXP-7", new object[] { new { ShipmentNo = "S1", ShipmentValue = 400 } });
            await Order(50);
            // Another tenant's save stays in that tenant, whatever MasterCompanyGuid it posts.
            await api.Post((await api.NewTenantUser()).Token, "/api/transaction/saveorder", new { MasterCompanyGuid = tenant, CompanyGuid = company, OrderNo = "B" });
            // Only this tenant's two orders are listed.
            Assert.Equal(2, (await Post("getorders", new { }))["Data"].Count());
            Assert.Equal(new[] { "S1" }, Of((await Get($"getorderbyid/{order}"))["Shipments"], "ShipmentNo"));
            // Shipped value is the single shipment's 400.
            Assert.Equal(400m, (decimal)(await Get($"getordercalc/{order}"))["ShippedValue"]);
            // "p-7" matches part of "EXP-7", and a one-day date range includes that day.
            Assert.Equal(new[] { "EXP-7" }, Of((await Post("getorders", new { CompanyGuid = company, ContractType = 1, Search = "p-7", FromDate = "2026-01-10", ToDate = "2026-01-10" }))["Data"], "OrderNo"));
            Assert.True((bool)await Delete($"deleteorder/{order}"));
            // Deleting the order also removes its shipments.
            Assert.Empty(await Get($"getshipmentlist/{order}"));
        }

        [Fact]
        public async Task InvoiceReducesItsOrdersOutstanding()
        {
            await Setup();
            var order = await Order(1000);
            var invoice = await Post("saveinvoice", new { OrderGuid = order, InvoiceValue = 400 });
            // 1000 − 400 invoiced = 600.
            Assert.Equal(600m, (decimal)(await Get($"getordercalc/{order}"))["OutstandingValue"]);
            Assert.Single((await Post("getinvoices", new { CompanyGuid = company }))["Data"]);
            await Post("saveinvoice", new { OrderGuid = order, InvoiceValue = 600 });
            // Once fully invoiced, the order drops out of the list unless its own id is passed,
            // which keeps it in.
            Assert.Empty(await Get($"getorderlist/{company}/1/16/{Guid.Empty}"));
            Assert.Single(await Get($"getorderlist/{company}/1/16/{order}"));
            Assert.True((bool)await Delete($"deleteinvoice/{invoice["InvoiceGuid"]}"));
            // With the 400 invoice deleted, only the 600 invoice remains: outstanding 400.
            Assert.Equal(400m, (decimal)(await Get($"getordercalc/{order}"))["OutstandingValue"]);
        }

        [Fact]
        public async Task ForwardIsUsedUpAndHedgesExposure()
        {
            await Setup();
            var order = await Order(1000);
            var forward = await Save("forward", new { CompanyGuid = company, ForwardType = 1, ContractType = 1, CurrencyId = 1, ForwardAmount = 500, ForwardItems = new[] { new { OrderGuid = order, Amount = 500 } } });
            await Save("utilisation", new { ForwardGuid = forward, Amount = 200 });
            await Save("cancellation", new { ForwardGuid = forward, Amount = 100 });
            var calc = await Get($"getforwardcalc/{forward}");
            // All 500 is allocated to the order; 500 − 200 used − 100 cancelled leaves 200.
            Assert.Equal((500m, 200m), ((decimal)calc["AllocatedAmount"], (decimal)calc["OutstandingAmount"]));
            Assert.Single((await Post("getforwards/1", new { CompanyGuid = company }))["Data"]);

            await Save("invoice", new { OrderGuid = order, InvoiceValue = 400 });
            // A standard user in the same tenant, because the tenant is passed in.
            var (standard, _, _) = await api.NewTenantUser(UserRole.Standard, tenant: tenant);
            var hedge = (await api.Get(standard, $"/api/generic/Gethedgecurrencies/{company}/1")).Single();
            // Exposure is the 1000 order, and hedged matches the forward's outstanding 200.
            Assert.Equal(("USD", 1000m, 200m), ((string)hedge["CurrencyCode"], (decimal)hedge["Exposure"], (decimal)hedge["Hedged"]));

            await Save("utilisation", new { ForwardGuid = forward, Amount = 200 });
            // A second 200 uses up the forward, so none is left outstanding.
            Assert.Empty(await Get($"getforwardoutstandinglist/{company}/1/1"));
            Assert.Equal(2, (int)(await Get($"getutilisations/{forward}"))["RecordsTotal"]);
            Assert.True((bool)await Delete($"deleteforward/{forward}"));
            // Deleting the forward removes its order allocations too.
            Assert.Empty(await Get($"getforwarditems/{forward}"));
        }

        [Fact]
        public async Task BorrowingTransferTakesOverOutstanding()
        {
            await Setup();
            var old = await Borrowing("PC-1", 800);
            await Payment(RemittancePaymentType.Repayment, 100, borrowing: old);
            var transfer = await Borrowing("PS-1", 300, old);
            var back = await Get($"getborrowingtransferoutstanding/{transfer}");
            // 800 − 100 repaid − 300 transferred = 400.
            Assert.Equal(("PC-1", 400m), ((string)back["LoanNo"], (decimal)back["OutstandingAmount"]));
            // The transfer dated 15 March is after 1 February, so only the original loan is
            // listed.
            Assert.Equal(new[] { "PC-1" }, Of(await Get($"getborrowinglistbydate/{company}/1/{Guid.Empty}/0/{Guid.Empty}/2026-02-01"), "LoanNo"));
            Assert.True((bool)await Delete($"deleteborrowing/{transfer}"));
            // Without the transfer the outstanding goes back to 800 − 100 = 700.
            Assert.Equal(700m, (decimal)(await Get($"getborrowingcalc/{old}"))["OutstandingAmount"]);
        }

        [Fact]
        public async Task PaymentWithChildrenIsSplit()
        {
            await Setup();
            var order = await Order(1000);
            var invoice = await Save("invoice", new { OrderGuid = order, InvoiceValue = 1000 });
            var advance = await Payment(RemittancePaymentType.Advance, 300, order);
            var eefc = await Payment(RemittancePaymentType.EEFC, 500);
            // A zero-value remittance on the invoice, split into 250 drawn from the advance, tied
            // to the order, and 150 from the EEFC balance.
            await Payment(RemittancePaymentType.Remittance, 0, invoice: invoice, children: new object[] {
                new { RemittancePaymentGuid = advance, Order = new { OrderGuid = order }, ConversionValue = 250 }, new { RemittancePaymentGuid = eefc, ConversionValue = 150 } });
            var split = (await Get($"getremittancepayments/{invoice}/16"))["Data"];
            // The 250 part carries the order id.
            Assert.Equal(order.ToString(), (string)split.Single(p => (decimal)p["RemittancePaymentValue"] == 250)["OrderGuid"]);
            // 1000 − 250 − 150 = 600.
            Assert.Equal(600m, (decimal)(await Get($"getinvoicecalc/{invoice}"))["OutstandingValue"]);
            // The order counts the whole 300 advance as received.
            Assert.Equal(300m, (decimal)(await Get($"getordercalc/{order}"))["ReceivedValue"]);
            // The advance has 300 − 250 = 50 left.
            Assert.Equal(50m, (decimal)(await Get($"getadvanceremittancepayments/{order}/{Guid.Empty}")).Single()["OutstandingValue"]);
            // The EEFC balance has 500 − 150 = 350 left.
            Assert.Equal(350m, (decimal)(await Post("geteefcoutstandings", new { CompanyGuid = company }))["Data"].Single()["OutstandingValue"]);
            Assert.True((bool)await Delete($"deleteremittancepayment/{eefc}"));
            Assert.Empty((await Post("geteefcremittancepayments", new { CompanyGuid = company }))["Data"]);
        }
    }
}
