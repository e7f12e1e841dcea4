/*
 * Tests Excel import by downloading each template, filling rows with NPOI and uploading the
 * workbook as a multipart file. Fill maps values to columns by header name, so a test names only
 * the columns it needs. The tests check that master data and orders are stored and updated, that a
 * user without access gets false, and that a reference to a missing row stops the whole file with
 * a message naming the row.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using NPOI.XSSF.UserModel;
using Xunit;
using LanneDor.MELTANIA.Common;

namespace LanneDor.MELTANIA.Web.API.Tests
{
    [Collection("api")]
    public class DataImportTests
    {
        private readonly ApiFactory api;

        public DataImportTests(ApiFactory factory)
        {
            api = factory;
            // The factory points StoragePath at its temporary root, so the templates are copied
            // there from src before any download; overwriting lets each test's new instance copy
            // them again.
            var templates = Path.Combine(api.Root, "storage", "ExcelTemplates");
            Directory.CreateDirectory(templates);
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "../../../../../src/Storage/ExcelTemplates")))
            {
                File.Copy(file, Path.Combine(templates, Path.GetFileName(file)), true);
            }
        }

        /// <summary>Downloads the template and fills its columns by header name, one row per given row.</summary>
        private async Task<byte[]> Fill(string token, string template, params string[][] rows)
        {
            var response = await api.Client(token).GetAsync($"/api/dataimport/downloadexceltemplate/{template}");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            using var workbook = new XSSFWorkbook(await response.Content.ReadAsStreamAsync());
            var sheet = workbook.GetSheetAt(0);
            var header = sheet.GetRow(0).Cells.Select(c => c.StringCellValue).ToList();
            for (var r = 0; r < rows.Length; r++)
            {
                var row = sheet.CreateRow(r + 1);
                // Each given row lists header names and values in turns: { "OrderNo", "PO-2",
                // "OrderValue", "300" } writes PO-2 under OrderNo and 300 under OrderValue in
                // sheet row r + 1, below the header; every value is written as text.
                for (var i = 0; i < rows[r].Length; i += 2) { row.CreateCell(header.IndexOf(rows[r][i])).SetCellValue(rows[r][i + 1]); }
            }
            using var stream = new MemoryStream();
            workbook.Write(stream);
            return stream.ToArray();
        }

        private async Task<HttpResponseMessage> Upload(string token, string route, byte[] xlsx)
        {
            // The workbook goes in the form field named file; route carries three segments, as in
            // Company/Nil/Nil.
            var content = new MultipartFormDataContent { { new ByteArrayContent(xlsx), "file", "data.xlsx" } };
            return await api.Client(token).PostAsync($"/api/dataimport/uploadexceldata/{route}", content);
        }

        [Fact]
        public async Task FilledTemplatesImportMasterDataAndOrders()
        {
            var (token, _, _) = await api.NewTenantUser();
            var companies = await Fill(token, "Company/Nil", new[] { "CompanyName", "Alpha Exports", "Email", "a@x.com" }, new[] { "CompanyName", "Beta Imports" });
            // The body of a successful import is the text true.
            Assert.Equal("true", await (await Upload(token, "Company/Nil/Nil", companies)).Content.ReadAsStringAsync());
            var names = (await api.Get(token, "/api/admin/getcompanies"))["Data"].Select(c => (string)c["CompanyName"]).ToList();
            Assert.Contains("Alpha Exports", names);
            Assert.Contains("Beta Imports", names);

            var orders = await Fill(token, "Orders/Nil",
                new[] { "CompanyName", "Alpha Exports", "ContractType", "Export", "OrderNo", "PO-1", "OrderDate", "2026-01-10", "CurrencyCode", "USD", "OrderValue", "1000" },
                new[] { "CompanyName", "Alpha Exports", "ContractType", "Export", "OrderNo", "PO-2", "OrderDate", "2026-02-10", "CurrencyCode", "EUR", "OrderValue", "250.5" });
            Assert.Equal("true", await (await Upload(token, "Orders/Nil/Nil", orders)).Content.ReadAsStringAsync());
            var update = await Fill(token, "OrderUpdate/Nil", new[] { "OrderNo", "PO-2", "OrderValue", "300" });
            await Upload(token, "OrderUpdate/Nil/Nil", update);
            var saved = (await api.Post(token, "/api/transaction/getorders", new { }))["Data"];
            // Sorting by OrderNo gives PO-1 then PO-2; the update row replaced 250.5 with 300 and
            // left PO-1 alone.
            Assert.Equal(new[] { 1000m, 300m }, saved.OrderBy(o => (string)o["OrderNo"]).Select(o => (decimal)o["OrderValue"]));

            var option = await api.Client(token).GetAsync("/api/dataimport/downloadexceltemplate/ForwardItem/Option");
            // The Option variant of the forward template is served under a file name of its own.
            Assert.Equal("OptionItemTemplate.xlsx", option.Content.Headers.ContentDisposition.FileName);
        }

        [Fact]
        public async Task RefusedAccessGivesFalseAndAnUnknownReferenceStopsTheImport()
        {
            var (admin, tenant, _) = await api.NewTenantUser();
            var (standard, _, _) = await api.NewTenantUser(UserRole.Standard, "FOREX", tenant);
            var companies = await Fill(admin, "Company/Nil", new[] { "CompanyName", "Gamma" });
            // A standard user with only FOREX gets the text false on both routes, even on the
            // orders route given a company file.
            Assert.Equal("false", await (await Upload(standard, "Company/Nil/Nil", companies)).Content.ReadAsStringAsync());
            Assert.Equal("false", await (await Upload(standard, "Orders/Nil/Nil", companies)).Content.ReadAsStringAsync());

            await Upload(admin, "Company/Nil/Nil", companies);
            var clients = await Fill(admin, "Client/Nil",
                new[] { "CompanyName", "Gamma", "ClientType", "Buyer", "ClientName", "Known" },
                new[] { "CompanyName", "Nowhere", "ClientType", "Buyer", "ClientName", "Lost" });
            var response = await Upload(admin, "Client/Nil/Nil", clients);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // Rows are counted from the header as row 1, so the second data row is Row 3.
            Assert.Contains("Row 3: CompanyName 'Nowhere' does not exist.", await response.Content.ReadAsStringAsync());
            // The valid row 2 was not saved either, so the import keeps no rows once one fails.
            Assert.Empty((await api.Get(admin, "/api/admin/getclients"))["Data"]);

            var addresses = await Fill(admin, "CompanyAddress/Nil", new[] { "CompanyName", "Gamma", "AddressType", "Branch" }, new[] { "AddressType", "Branch" });
            // A row with no CompanyName is reported with an empty name.
            Assert.Contains("Row 3: CompanyName '' does not exist.", await (await Upload(admin, "CompanyAddress/Nil/Nil", addresses)).Content.ReadAsStringAsync());
            await api.Post(admin, "/api/transaction/saveforward", new { ForwardType = 1, DealNo = "FWD-2" });
            var option = await Fill(admin, "ForwardOptionUpdate/Option", new[] { "DealNo", "FWD-2" });
            // A forward saved with ForwardType 1 and this DealNo is not found by the option
            // update, which reports it as missing.
            Assert.Contains("Row 2: DealNo 'FWD-2' does not exist.", await (await Upload(admin, "ForwardOptionUpdate/Option/Nil", option)).Content.ReadAsStringAsync());
        }
    }
}
