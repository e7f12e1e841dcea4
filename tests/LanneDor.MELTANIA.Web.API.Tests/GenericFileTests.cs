/*
 * Tests for the generic lookup routes and for file handling. Lookups are checked against rows
 * seeded for two tenants, so each token sees only its own tenant's countries and currencies. A
 * logo is uploaded in two chunks and must come back as one data URI until it is deleted. The
 * download route takes its token from a form field and answers 400 or 404 for bad input and
 * missing files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Net;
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
    public class GenericFileTests
    {
        private readonly ApiFactory api;

        public GenericFileTests(ApiFactory factory)
        {
            api = factory;
        }

        [Fact]
        public async Task LookupsGiveSeededAndTenantsOwnLists()
        {
            var (token, tenant, _) = await api.NewTenantUser(UserRole.Standard);
            // The second tenant's rows are there only to show they do not leak into the first
            // tenant's lists.
            var (_, other, _) = await api.NewTenantUser();
            using var scope = api.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MeltaniaContext>();
            // Each tenant gets a different country id and currency id, so a leak would show up as
            // a second entry.
            foreach (var (t, id) in new[] { (tenant, 3), (other, 4) })
            {
                db.Add(new Address { AddressGuid = Guid.NewGuid(), CompanyGuid = t, CountryId = id, MasterCompanyGuid = t });
                db.Add(new CompanyCurrency { CompanyCurrencyGuid = Guid.NewGuid(), CompanyGuid = t, CurrencyId = id - 1, MasterCompanyGuid = t });
            }
            db.SaveChanges();
            Assert.Equal("INR", (string)(await api.Get(null, "/api/generic/getcurrencies")).Last["CurrencyCode"]);
            Assert.Equal("GB", (string)(await api.Get(token, "/api/generic/getauthcountries")).Single()["CountryCode"]);
            Assert.Equal("EUR", (string)(await api.Get(token, "/api/generic/getauthcurrencies")).Single()["CurrencyCode"]);
            Assert.Equal("EUR", (string)(await api.Get(token, $"/api/generic/getcompanycurrencies/{tenant}")).Single()["CurrencyCode"]);
            // Without a token the authorised list is empty rather than an error.
            Assert.Empty(await api.Get(null, "/api/generic/getauthcountries"));

            // Year types come back as a map keyed by number.
            Assert.Equal("Half Yearly", (string)(await api.Get(null, "/api/generic/getyeartypes"))["3"]);
            var months = await api.Get(null, "/api/generic/getyearsbytype/MONTHLY");
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-01"), (string)months[12]["Key"]);
            // Index 12 is the first of the current month, with 12 months on either side: 25
            // entries in all.
            Assert.Equal(25, months.Count());
        }

        [Fact]
        public async Task ChunkedLogoIsDataUriUntilDeleted()
        {
            var (token, tenant, _) = await api.NewTenantUser();
            // 3000 bytes, each value i mod 256.
            var bytes = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            JToken chunk = null;
            // Chunk 0 carries bytes 0–1999 and chunk 1 carries 2000–2999. The second call sends
            // the FileGuid returned by the first, so both chunks land in one file; on the first
            // pass chunk is null and no FileGuid is sent.
            for (var i = 0; i < 2; i++)
            {
                chunk = await api.Post(token, "/api/file/uploadfilechunk", new FileChunkData { FileGuid = (Guid?)chunk?["FileGuid"],
                    RefGuid = tenant, RefType = DTable.Company, FileName = "a.png", ChunkIndex = i, Data = bytes.Skip(i * 2000).Take(2000).ToArray() });
            }
            var file = (await api.Get(token, $"/api/file/getfiles/{tenant}/Company"))["Data"].Single();
            var uri = "data:image/png;base64," + Convert.ToBase64String(bytes);
            // The logo is the whole 3000 bytes as base64, typed from the .png name.
            Assert.Equal(uri, (string)(await api.Get(token, "/api/file/getlogo"))["Value"]);
            // The public route takes "t" followed by the tenant id in N format.
            Assert.Equal(uri, (string)(await api.Get(null, $"/api/account/getlogo/t{tenant:N}"))["Value"]);
            // A malformed name is rejected, while a well-formed name with no tenant gives 404.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Client().GetAsync("/api/account/getlogo/a.b")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await api.Client().GetAsync("/api/account/getlogo/nosuch")).StatusCode);

            await api.Delete(token, $"/api/file/deletefile/{file["FileGuid"]}");
            // Deleting the file also removes its directory on disk.
            Assert.False(Directory.Exists((string)file["FilePath"]));
            Assert.Null((string)(await api.Get(token, $"/api/file/getlogobyid/{tenant}"))["Value"]);
        }

        [Fact]
        public async Task DownloadWithoutTokenIsBadRequest()
        {
            // No form body at all is a bad request, and so is a file id that is not a Guid.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Client().PostAsync($"/download?fileid={Guid.NewGuid()}", null)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Client().PostAsync("/download?fileid=abc", Token("x"))).StatusCode);

            var (token, tenant, _) = await api.NewTenantUser();
            var file = await api.Post(token, "/api/file/uploadfilechunk", new FileChunkData { RefGuid = tenant, RefType = DTable.Company, FileName = "a.txt", FileSize = 5, Data = "hello"u8.ToArray() });
            var client = api.ProductionClient(token);
            // Every download posts the token in a form field, not a header.
            Task<HttpResponseMessage> Download(object id, string with) => client.PostAsync($"/download?fileid={id}", Token(with));
            Assert.Equal("Unauthorized Access", await (await Download(file["FileGuid"], "bad")).Content.ReadAsStringAsync());
            Assert.Equal("hello", await (await Download(file["FileGuid"], token)).Content.ReadAsStringAsync());
            // Removes the stored file from disk while its record stays, so the next download fails
            // on the missing file.
            Directory.Delete((string)(await api.Get(token, $"/api/file/getfilebyid/{file["FileGuid"]}"))["FilePath"], true);
            foreach (var id in new object[] { file["FileGuid"], Guid.NewGuid() })
            {
                // A missing file on disk and an unknown id both give 404.
                Assert.Equal(HttpStatusCode.NotFound, (await Download(id, token)).StatusCode);
            }
        }

        /// <summary>
        /// A form body with the single field "token".
        /// </summary>
        private static FormUrlEncodedContent Token(string token) => new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = token });
    }
}
