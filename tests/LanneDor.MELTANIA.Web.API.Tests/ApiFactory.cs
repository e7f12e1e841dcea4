/*
 * Hosts the real API in process for the tests, pointing its database, storage and mail pickup
 * folder at a fresh temporary folder per factory instance. xUnit makes one instance for the "api"
 * collection and shares it with every test class in it, so all those tests see one database and
 * pick unique names. The helpers wrap the HTTP round trips: Send asserts success and parses JSON,
 * SignIn and NewTenantUser give tokens, and Captcha and MailCode stand in for a person reading an
 * image or an email. ProductionClient starts a second, Production copy of the host on a real port
 * for tests that need one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.DataAccessObjects;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.Web.API.Tests
{
    /// <summary>The real program over a temporary database, storage and mail folder, with Redis on localhost.</summary>
    public class ApiFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// A new Guid per instance keeps each factory's files apart; Dispose deletes the folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "meltania-tests-" + Guid.NewGuid().ToString("N"));
        public string MailFolder => Path.Combine(Root, "mail");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            Directory.CreateDirectory(Root);
            // Five levels up from the test output folder is taken as the repository root, whose
            // src holds the program's content and settings.
            var src = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src"));
            builder.UseContentRoot(src);
            // These values point the SQLite file, storage and mail pickup folder under Root.
            builder.ConfigureAppConfiguration((context, config) => config.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:Sqlite"] = $"Data Source={Path.Combine(Root, "test.db")}",
                ["AppSetting:StoragePath"] = Path.Combine(Root, "storage"),
                ["AppSetting:Mail:PickupDirectory"] = MailFolder
            }));
        }

        private WebApplicationFactory<Program> production;

        /// <summary>The same program in Production on a port of its own, its APIUrl at itself, as /download calls it.</summary>
        public HttpClient ProductionClient(string token)
        {
            // The production host is built on the first call and reused by later ones.
            if (production == null)
            {
                // Port 0 lets the operating system pick a free port; Kestrel listens for real so
                // the host can be called over HTTP.
                production = WithWebHostBuilder(builder => builder.UseEnvironment("Production").UseUrls("http://127.0.0.1:0"));
                production.UseKestrel();
                production.StartServer();
            }
            var client = production.CreateClient();
            // The shared AppSetting gets the real address on every call, so server-side requests
            // to APIUrl reach this host.
            production.Services.GetRequiredService<AppSetting>().APIUrl = client.BaseAddress.ToString().TrimEnd('/');
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return client;
        }

        public HttpClient Client(string token = null)
        {
            var client = CreateClient();
            // A null token leaves the request anonymous.
            if (token != null) { client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token); }
            return client;
        }

        /// <summary>Asks for a captcha image and reads its words from the cache, where a person would read the image.</summary>
        public async Task<string> Captcha(string key)
        {
            var response = await Client().GetAsync($"/api/account/getcaptcha?key={key}");
            Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
            // The GET must come first: it makes the server cache the captcha text under the key,
            // which is then read back through the same cache service.
            return new CacheHelper(Services.GetRequiredService<IDistributedCache>()).Get<string>(key);
        }

        /// <summary>The code in the newest link of the given path mailed to the address.</summary>
        public Guid MailCode(string email, string path)
        {
            // Mail files are read newest first; quoted-printable soft line breaks and =3D escapes
            // are undone so a wrapped link reads whole, and the first file naming the address
            // after "To: " wins.
            var mail = Directory.GetFiles(MailFolder).Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => Regex.Replace(System.IO.File.ReadAllText(f.FullName), "=\r?\n", "").Replace("=3D", "="))
                .First(text => text.Contains("To: " + email));
            // The Guid is the 36 characters after path and a slash; First throws if no mail goes
            // to the address, and Guid.Parse throws if the newest such mail lacks that link.
            return Guid.Parse(Regex.Match(mail, path + "/([0-9a-f-]{36})").Groups[1].Value);
        }

        public async Task<JToken> Send(HttpClient client, HttpMethod method, string url, object body = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null) { request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"); }
            var response = await client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            // Any non-success status fails the test with the URL, code and body, so tests
            // expecting an error use Client directly.
            Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {text}");
            // An empty body gives null, which tests use to see that a row is gone or hidden.
            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }

        public Task<JToken> Get(string token, string url) => Send(Client(token), HttpMethod.Get, url);
        public Task<JToken> Post(string token, string url, object body) => Send(Client(token), HttpMethod.Post, url, body);
        public Task<JToken> Delete(string token, string url) => Send(Client(token), HttpMethod.Delete, url);

        public async Task<JToken> SignIn(string userName, string password)
        {
            return await Post(null, "/api/account/authenticateuser", new { UserName = userName, Password = password });
        }

        /// <summary>
        /// A new master company (tenant) with one active, approved user of the role, stored directly, then signed in
        /// through the API. Returns the token and the tenant's Guid.
        /// </summary>
        public async Task<(string Token, Guid Tenant, Guid User)> NewTenantUser(UserRole role = UserRole.Admin, string modules = "FOREX,ANALYTICS,Transactions,Reports,Dashboard,Orders", Guid? tenant = null)
        {
            var userGuid = Guid.NewGuid();
            var userName = UserName(userGuid);
            using (var scope = Services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<MeltaniaContext>();
                // With a tenant given, the user joins it; otherwise a new master company is made
                // whose Guid is also its own MasterCompanyGuid, with the user's modules.
                if (tenant == null)
                {
                    tenant = Guid.NewGuid();
                    db.Companies.Add(new Company { CompanyGuid = tenant, MasterCompanyGuid = tenant, CompanyName = "Tenant " + userName, TenantCode = "t" + tenant.Value.ToString("N"), IsMaster = true, IsActive = true, Modules = modules });
                }
                var user = new User { UserGuid = userGuid, UserName = userName, Email = userName + "@localhost", FirstName = "Test", UserRole = role, Modules = modules, MasterCompanyGuid = tenant, IsActive = true, IsApproved = true, IsLocked = false };
                // Every user made here shares Pass#word1, which tests sign in with and change.
                user.PasswordHash = new PasswordHasher<User>().HashPassword(user, "Pass#word1");
                db.Users.Add(user);
                db.SaveChanges();
                // The rows are saved before the API sign-in so the server, in its own scope, finds
                // the user.
                var auth = await SignIn(userName, "Pass#word1");
                return ((string)auth["Token"], tenant.Value, user.UserGuid.Value);
            }
        }

        /// <summary>A SuperAdmin of no tenant, stored directly, signed in.</summary>
        public async Task<string> SuperAdminToken()
        {
            // The user is first made in a tenant, then its MasterCompanyGuid is cleared and it
            // signs in again, so the token returned is for a user of no tenant; the first token is
            // dropped.
            var (_, _, user) = await NewTenantUser(UserRole.SuperAdmin);
            using var scope = Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MeltaniaContext>();
            db.Users.Single(u => u.UserGuid == user).MasterCompanyGuid = null;
            db.SaveChanges();
            return (string)(await SignIn(UserName(user), "Pass#word1"))["Token"];
        }

        /// <summary>
        /// Format N gives 32 hex digits without dashes.
        /// </summary>
        public static string UserName(Guid userGuid) => "user" + userGuid.ToString("N");

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The folder is removed after the host is disposed; an IOException, as from a file
            // still held open, is ignored.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// xUnit makes one ApiFactory for the "api" collection, hands it to each class marked with it
    /// and does not run those classes' tests in parallel.
    /// </summary>
    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFactory> { }
}
