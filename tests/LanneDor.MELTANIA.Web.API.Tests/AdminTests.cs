/*
 * Exercises the admin endpoints for companies, divisions, clients, users and logs, each test on
 * fresh tenants from ApiFactory.NewTenantUser. Round runs the common save, update, list, get-by-id
 * and delete cycle for one entity and checks that a second tenant can neither see nor delete the
 * row. The entity tests then add the cases of their own: module maps, turnover lists and logos,
 * another tenant's key, activation, locking and module grants, and log paging and date filters.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.IdentityModel.JsonWebTokens;
using Newtonsoft.Json.Linq;
using Xunit;
using LanneDor.MELTANIA.Common;

namespace LanneDor.MELTANIA.Web.API.Tests
{
    [Collection("api")]
    public class AdminTests
    {
        private readonly ApiFactory api;

        public AdminTests(ApiFactory factory)
        {
            api = factory;
        }

        private Task<JToken> Get(string token, string url) => api.Get(token, "/api/admin/" + url);
        private Task<JToken> Post(string token, string url, object body) => api.Post(token, "/api/admin/" + url, body);

        // Save, update, list, by id, delete; another tenant sees none of it.
        private async Task Round(string name, string list, string key, object body, string parent = "")
        {
            // Routes are built from the entity name, and parent goes only onto the save route; for
            // example "client" gives saveclient, getclientbyid/ and /api/admin/deleteclient/.
            string save = $"save{name}{parent}", byId = $"get{name}byid/", delete = $"/api/admin/delete{name}/";
            var (token, _, _) = await api.NewTenantUser();
            var (other, _, _) = await api.NewTenantUser();
            var row = JObject.FromObject(body);
            // The first save has no key and returns a new one; writing it back into the row makes
            // the second save an update, which must return the same key.
            var id = row[key] = (await Post(token, save, row))[key];
            Assert.Equal(id, (await Post(token, save, row))[key]);
            Assert.Single((await Get(token, list))["Data"], r => r[key].Equals(id));
            Assert.Equal(id, (await Get(token, byId + id))[key]);
            Assert.DoesNotContain((await Get(other, list))["Data"], r => r[key].Equals(id));
            // Another tenant's row comes back as an empty body, which Send turns into null.
            Assert.Null(await Get(other, byId + id));
            // Deleting another tenant's row returns false and leaves it for the owner's delete to
            // remove.
            Assert.False((bool)await api.Delete(other, delete + id));
            Assert.True((bool)await api.Delete(token, delete + id));
            Assert.Null(await Get(token, byId + id));
        }

        [Fact]
        public async Task Companies()
        {
            // co is a fresh Guid stored as no company; the turnover and the logo file are keyed by
            // it alone.
            var co = Guid.NewGuid();
            await Round("company", "getcompanies", "CompanyGuid", new { CompanyName = "E" });

            var (token, tenant, _) = await api.NewTenantUser(modules: "FOREX,Reports");
            await Post(token, "savecompany", new { CompanyGuid = tenant, Modules = "Orders" });
            // Asking savecompany for Orders leaves the tenant's module map at the two modules it
            // was created with, keyed by their numbers as strings.
            Assert.True(JToken.DeepEquals(new JObject { ["1"] = "FOREX", ["4"] = "Reports" }, await Get(token, "getcompanymodules")));

            await Post(token, $"savecompanyturnover/{co}/2024", new[] { new { CurrencyId = 1 }, new { CurrencyId = 2 } });
            await Post(token, $"savecompanyturnover/{co}/2024", new[] { new { CurrencyId = 3 } });
            // Saving the same company and year again replaces its list, so two rows and then one
            // leave only CurrencyId 3.
            Assert.Equal(3, (int)(await Get(token, $"getcompanyturnover/{co}/2024")).Single()["CurrencyId"]);

            await api.Post(token, "/api/file/uploadfilechunk", new { RefGuid = co, RefType = 1, FileName = "l.png", Data = "AAEC" });
            Assert.True((bool)await api.Delete(token, $"/api/admin/deletecompanylogo/{co}"));
            // Deleting the logo removes the file uploaded under the same Guid with RefType 1.
            Assert.Empty((await api.Get(token, $"/api/file/getfiles/{co}/1"))["Data"]);
        }

        [Fact]
        public async Task Divisions()
        {
            var id = Guid.NewGuid();
            // Divisions are listed and saved under a parent Guid that here exists as no company.
            await Round("companydivision", $"getcompanydivisions/{id}", "CompanyDivisionGuid", new { DivisionName = "D" }, $"/{id}");
        }

        [Fact]
        public async Task Clients()
        {
            await Round("client", "getclients", "ClientGuid", new { ClientName = "C" });

            // Another tenant's key fails in the database: a server error, its message kept to the log.
            var (token, _, _) = await api.NewTenantUser();
            var id = (Guid)(await Post(token, "saveclient", new { ClientName = "C" }))["ClientGuid"];
            var (other, _, _) = await api.NewTenantUser();
            // The status is read from the raw response, since api.Post fails the test on any
            // non-success status.
            var response = await api.ProductionClient(other).PostAsJsonAsync("/api/admin/saveclient", new { ClientGuid = id, ClientName = "D" });
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("An unexpected error occurred.", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["message"]);
        }

        [Fact]
        public async Task Users()
        {
            await Round("user", "getusers", "UserGuid", new { UserName = "u" + Guid.NewGuid().ToString("N") });

            var (token, _, _) = await api.NewTenantUser(modules: "FOREX,Reports");
            var name = "u" + Guid.NewGuid().ToString("N");
            var mail = name + "@localhost";
            var user = await Post(token, "saveuser", new { UserName = name, Email = mail, Modules = "FOREX,Orders" });
            // A user saved by an admin starts inactive, and Modules keeps only those the tenant
            // has: FOREX,Orders becomes FOREX for a tenant of FOREX,Reports.
            Assert.False((bool)user["IsActive"]);
            Assert.Equal("FOREX", (string)user["Modules"]);
            var id = new { UserGuid = (Guid)user["UserGuid"] };

            await Post(token, "sendactivationlink", id);
            // As in self sign-up, the mailed activation code leads to createpassword; the captcha
            // key here is the user name.
            var auth = await api.Get(null, $"/api/account/registrationactivation/{api.MailCode(mail, "activation")}");
            await api.Post(null, $"/api/account/createpassword/{auth}", new { Password = "Pw#1", ConfirmPassword = "Pw#1", CaptchaKey = name, Captcha = await api.Captcha(name) });

            // lockunlockuser toggles: true means now locked, and sign-in then gives no token; the
            // second call unlocks and returns false.
            Assert.True((bool)await Post(token, "lockunlockuser", id));
            Assert.Null((string)(await api.SignIn(name, "Pw#1"))["Token"]);
            Assert.False((bool)await Post(token, "lockunlockuser", id));

            await Post(token, $"saveusermodules/{id.UserGuid}", new[] { Module.Reports, Module.ANALYTICS });
            var jwt = new JsonWebToken((string)(await api.SignIn(name, "Pw#1"))["Token"]);
            // Of Reports and ANALYTICS only Reports reaches the token, as the tenant lacks
            // ANALYTICS.
            Assert.Equal("Reports", jwt.GetClaim("usermodules").Value);

            await Post(token, "resetpassword", id);
            // The result is dropped: MailCode throws unless the newest mail to the address holds a
            // resetpassword link, so the call itself checks that the reset mail went out.
            api.MailCode(mail, "resetpassword");
        }

        [Fact]
        public async Task Logs()
        {
            var (token, _, _) = await api.NewTenantUser();
            var (other, _, _) = await api.NewTenantUser();
            await Post(token, "savevessel", new { VesselName = "A" });
            await Post(token, "savevessel", new { VesselName = "B" });
            await Post(other, "savevessel", new { VesselName = "C" });

            var day = DateTime.UtcNow.ToString("yyyy-MM-dd");
            var query = $"getlogs?LogType={(int)LogTypes.MasterDataAdded}&Length=1";
            var first = await Get(token, query + $"&FromDate={day}&ToDate={day}");
            // RecordsTotal counts only this tenant's two vessel logs of today, not the other
            // tenant's, while Length=1 cuts Data to one row.
            Assert.Equal(2, (int)first["RecordsTotal"]);
            Assert.Single(first["Data"]);
            var second = await Get(token, query + "&Start=1");
            // Logs come newest first: the row at Start=1 is older than the first page's row.
            Assert.True((DateTime)first["Data"][0]["LogDate"] > (DateTime)second["Data"][0]["LogDate"]);
            // A range ending yesterday holds none of today's logs.
            Assert.Equal(0, (int)(await Get(token, $"getlogs?ToDate={DateTime.UtcNow.AddDays(-1):yyyy-MM-dd}"))["RecordsTotal"]);
            Assert.DoesNotContain("Data Imported", (await Get(token, "getlogtypes")).ToString());
        }
    }
}
