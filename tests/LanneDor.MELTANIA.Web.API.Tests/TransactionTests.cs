using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Newtonsoft.Json.Linq;
using Xunit;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.DataAccessObjects;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.Web.API.Tests
{
    /// <summary>TransactionController takes an IAdmin; where none is registered yet, one that does nothing stands in.</summary>
    public class NoAdmin : DispatchProxy
    {
        protected override object Invoke(MethodInfo method, object[] args) => throw new NotImplementedException();
    }

    [Collection("api")]
    public class TransactionTests
    {
        private static WebApplicationFactory<Program> web;
        private readonly ApiFactory api;
        private string token;
        private Guid tenant, company = Guid.NewGuid();

        public TransactionTests(ApiFactory factory)
        {
            api = factory;
            web ??= api.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.TryAddScoped(_ => DispatchProxy.Create<IAdmin, NoAdmin>())));
        }

        private async Task Setup(params Entity[] rows)
        {
            (token, tenant, _) = await api.NewTenantUser();
            using var scope = api.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MeltaniaContext>();
            db.AddRange(rows.Prepend(new Company { CompanyGuid = company, CompanyName = "Trading" }).Select(r => { r.MasterCompanyGuid = tenant; return r; }));
            db.SaveChanges();
        }

        private Task<JToken> Send(HttpMethod method, string url, object body = null, string as_ = null)
        {
            var client = web.CreateClient();
            client.DefaultRequestHeaders.Authorization = new("Bearer", as_ ?? token);
            return api.Send(client, method, url.StartsWith("/") ? url : "/api/transaction/" + url, body);
        }

        private Task<JToken> Get(string url) => Send(HttpMethod.Get, url);
        private Task<JToken> Post(string url, object body) => Send(HttpMethod.Post, url, body);
        private Task<JToken> Delete(string url) => Send(HttpMethod.Delete, url);
        private static string[] Of(JToken list, string field) => list.Select(x => (string)x[field]).ToArray();

        private async Task<Guid> Order(decimal value, string no = "EXP-1", object[] shipments = null) => (Guid)(await Post("saveorder",
            new { CompanyGuid = company, ContractType = ContractType.Export, OrderNo = no, OrderDate = "2026-01-10", CurrencyId = 1, OrderValue = value, Shipments = shipments }))["OrderGuid"];

        private async Task<Guid?> Payment(RemittancePaymentType type, decimal value, object refs = null)
        {
            var body = JObject.FromObject(new { CompanyGuid = company, RemittancePaymentType = type, ContractType = ContractType.Export, PaymentDate = "2026-02-01", CurrencyId = 1, RemittancePaymentValue = value });
            if (refs != null) { body.Merge(JObject.FromObject(refs)); }
            return (Guid?)(await Post("saveremittancepayment", body))["RemittancePaymentGuid"];
        }

        [Fact]
        public async Task LookupsListTheCompanysMasterData()
        {
            var brand = Guid.NewGuid();
            await Setup(new Client { ClientGuid = Guid.NewGuid(), CompanyGuid = company, ClientType = ClientType.Buyer, ClientName = "Buyer" },
                new Client { ClientGuid = Guid.NewGuid(), CompanyGuid = company, ClientType = ClientType.Supplier, ClientName = "Supplier" },
                new Brand { BrandGuid = brand, CompanyGuid = company, BrandName = "B" }, new Product { ProductGuid = Guid.NewGuid(), CompanyGuid = company, BrandGuid = brand, ProductName = "P" },
                new Bank { BankGuid = Guid.NewGuid(), CompanyGuid = company, BankName = "Bank" }, new Vessel { VesselGuid = Guid.NewGuid(), CompanyGuid = company, VesselName = "V" });
            Assert.Contains("Trading", Of(await Get("getcompanylist"), "CompanyName"));
            Assert.Equal(new[] { "Buyer" }, Of(await Get($"getclients/{company}/1"), "ClientName"));
            Assert.Equal(new[] { "B" }, Of(await Get($"getbrands/{company}"), "BrandName"));
            Assert.Equal(new[] { "P" }, Of(await Get($"getproducts/{brand}"), "ProductName"));
            Assert.Equal(new[] { "P" }, Of(await Get($"getproductsbycompanyid/{company}"), "ProductName"));
            Assert.Equal(new[] { "Bank" }, Of(await Get($"getbanks/{company}"), "BankName"));
            Assert.Equal(new[] { "V" }, Of(await Get($"getvessels/{company}"), "VesselName"));
            Assert.Single(await Get("getusers"));
        }

        [Fact]
        public async Task OrderIsSavedListedAndDeletedWithItsShipments()
        {
            await Setup();
            var order = await Order(1000, "EXP-7", new object[] { new { ShipmentNo = "S1", ShipmentDate = "2026-02-01", ShipmentValue = 400 } });
            await Order(50, "EXP-8");
            Assert.Equal(new[] { "S1" }, Of((await Get($"getorderbyid/{order}"))["Shipments"], "ShipmentNo"));
            Assert.Equal(400m, (decimal)(await Get($"getordercalc/{order}"))["ShippedValue"]);
            Assert.Equal(new[] { "EXP-7" }, Of((await Post("getorders", new { CompanyGuid = company, ContractType = 1, Search = "p-7", FromDate = "2026-01-10", ToDate = "2026-01-10" }))["Data"], "OrderNo"));
            Assert.Empty((await Post("getorders", new { ContractType = 2 }))["Data"]);
            Assert.True((bool)await Delete($"deleteorder/{order}"));
            Assert.Empty(await Get($"getshipmentlist/{order}"));
        }

        [Fact]
        public async Task InvoiceReducesItsOrdersOutstanding()
        {
            await Setup();
            var order = await Order(1000);
            var invoice = await Post("saveinvoice", new { OrderGuid = order, InvoiceNo = "INV-1", InvoiceDate = "2026-02-05", InvoiceValue = 400 });
            Assert.Equal(1, (int)invoice["CurrencyId"]);
            Assert.Equal(600m, (decimal)(await Get($"getordercalc/{order}"))["OutstandingValue"]);
            Assert.Equal(new[] { "INV-1" }, Of((await Post("getinvoices", new { CompanyGuid = company }))["Data"], "InvoiceNo"));
            await Post("saveinvoice", new { OrderGuid = order, InvoiceNo = "INV-2", InvoiceDate = "2026-02-06", InvoiceValue = 600 });
            Assert.Empty(await Get($"getorderlist/{company}/1/16/{Guid.Empty}"));
            Assert.Single(await Get($"getorderlist/{company}/1/16/{order}"));
            Assert.True((bool)await Delete($"deleteinvoice/{invoice["InvoiceGuid"]}"));
            Assert.Equal(400m, (decimal)(await Get($"getordercalc/{order}"))["OutstandingValue"]);
        }

        [Fact]
        public async Task ForwardIsUsedUpByUtilisationsAndCancellationsAndHedgesExposure()
        {
            await Setup();
            var order = await Order(1000);
            var forward = (Guid)(await Post("saveforward", new { CompanyGuid = company, ForwardType = 1, ContractType = 1, DealNo = "F1", DealDate = "2026-01-12", MaturityDate = "2026-06-30", CurrencyId = 1, ForwardAmount = 500, ForwardRate = 84.5, ForwardItems = new[] { new { OrderGuid = order, Amount = 500 } } }))["ForwardGuid"];
            await Post("saveutilisation", new { ForwardGuid = forward, UtilisationDate = "2026-03-01", Amount = 200 });
            await Post("savecancellation", new { ForwardGuid = forward, CancellationDate = "2026-03-05", Amount = 100 });
            var calc = await Get($"getforwardcalc/{forward}");
            Assert.Equal(new[] { 500m, 200m, 100m, 200m }, new[] { "AllocatedAmount", "UtilisedAmount", "CancelledAmount", "OutstandingAmount" }.Select(f => (decimal)calc[f]));
            Assert.Single((await Post("getforwards/1", new { CompanyGuid = company }))["Data"]);
            Assert.Empty((await Post("getforwards/2", new { CompanyGuid = company }))["Data"]);

            var (standard, _, _) = await api.NewTenantUser(UserRole.Standard, tenant: tenant);
            var hedge = (await Send(HttpMethod.Get, $"/api/generic/Gethedgecurrencies/{company}/1", as_: standard)).Single();
            Assert.Equal(("USD", 1000m, 200m), ((string)hedge["CurrencyCode"], (decimal)hedge["Exposure"], (decimal)hedge["Hedged"]));

            await Post("saveutilisation", new { ForwardGuid = forward, UtilisationDate = "2026-04-01", Amount = 200 });
            Assert.Empty(await Get($"getforwardoutstandinglist/{company}/1/1"));
            Assert.Single(await Get($"getforwardlist/{company}/1/{Guid.Empty}/16/{forward}"));
            Assert.Equal(2, (int)(await Get($"getutilisations/{forward}"))["RecordsTotal"]);
            Assert.True((bool)await Delete($"deleteforward/{forward}"));
            Assert.Empty(await Get($"getforwarditems/{forward}"));
        }

        [Fact]
        public async Task BorrowingTransferTakesOverPartOfItsOutstanding()
        {
            await Setup();
            var old = (Guid)(await Post("saveborrowing", new { CompanyGuid = company, Category = 1, ContractType = 1, LoanNo = "PC-1", BorrowingDate = "2026-01-15", CurrencyId = 1, Amount = 800 }))["BorrowingGuid"];
            await Payment(RemittancePaymentType.Repayment, 100, new { BorrowingGuid = old });
            var transfer = (Guid)(await Post("saveborrowing", new { CompanyGuid = company, TransferBorrowingGuid = old, Category = 2, ContractType = 1, LoanNo = "PS-1", BorrowingDate = "2026-03-01", CurrencyId = 1, Amount = 300 }))["BorrowingGuid"];
            var back = await Get($"getborrowingtransferoutstanding/{transfer}");
            Assert.Equal(("PC-1", 400m), ((string)back["LoanNo"], (decimal)back["OutstandingAmount"]));
            Assert.Equal(new[] { "PC-1" }, Of(await Get($"getborrowinglistforoutstanding/{company}/1/2/{Guid.Empty}"), "LoanNo"));
            Assert.Equal(new[] { "PC-1" }, Of(await Get($"getborrowinglistbydate/{company}/1/{Guid.Empty}/0/{Guid.Empty}/2026-02-01"), "LoanNo"));
            Assert.True((bool)await Delete($"deleteborrowing/{transfer}"));
            Assert.Equal(700m, (decimal)(await Get($"getborrowingcalc/{old}"))["OutstandingAmount"]);
        }

        [Fact]
        public async Task PaymentWithChildrenIsSplitIntoLinkedPayments()
        {
            await Setup();
            var order = await Order(1000);
            var invoice = (Guid)(await Post("saveinvoice", new { OrderGuid = order, InvoiceNo = "INV-1", InvoiceDate = "2026-02-05", InvoiceValue = 1000 }))["InvoiceGuid"];
            var advance = await Payment(RemittancePaymentType.Advance, 300, new { OrderGuid = order });
            var eefc = await Payment(RemittancePaymentType.EEFC, 500);
            await Payment(RemittancePaymentType.Remittance, 0, new { InvoiceGuid = invoice, Children = new object[] {
                new { RemittancePaymentGuid = advance, Order = new { OrderGuid = order }, ConversionValue = 250 }, new { RemittancePaymentGuid = eefc, ConversionValue = 150 } } });
            var split = (await Get($"getremittancepayments/{invoice}/16"))["Data"];
            Assert.Equal(new[] { advance.ToString(), eefc.ToString() }, Of(split, "LinkRemittancePaymentGuid").OrderBy(g => g == eefc.ToString()));
            Assert.Equal(order.ToString(), (string)split.Single(p => (decimal)p["RemittancePaymentValue"] == 250)["OrderGuid"]);
            Assert.Equal(600m, (decimal)(await Get($"getinvoicecalc/{invoice}"))["OutstandingValue"]);
            Assert.Equal(50m, (decimal)(await Get($"getadvanceremittancepayments/{order}/{Guid.Empty}")).Single()["OutstandingValue"]);
            Assert.Equal(350m, (decimal)(await Post("geteefcoutstandings", new { CompanyGuid = company }))["Data"].Single()["OutstandingValue"]);
            Assert.True((bool)await Delete($"deleteremittancepayment/{eefc}"));
            Assert.Empty((await Post("geteefcremittancepayments", new { CompanyGuid = company }))["Data"]);
        }
    }
}
