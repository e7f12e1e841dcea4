/*
 * Tests for super-admin routes: sign-up approval, registration and master-company removal, and
 * moving a user between tenants. Each instance gets a random ten-character name, used as user
 * name, mail address part, tenant code and captcha key. Sign-up goes through a captcha-protected
 * post, then the mailed activation code and a password. Only after processregistration does
 * sign-in return a token.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using LanneDor.MELTANIA.Common;

namespace LanneDor.MELTANIA.Web.API.Tests
{
    [Collection("api")]
    public class SuperAdminTests
    {
        private const string S = "/api/superadmin/";
        private readonly ApiFactory api;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test has its own name.
        /// </summary>
        private readonly string name = Guid.NewGuid().ToString("N")[..10];

        public SuperAdminTests(ApiFactory factory)
        {
            api = factory;
        }

        private async Task WithCaptcha(string url, object model)
        {
            // Adds the captcha key and the answer fetched for that key, then posts without a
            // token.
            var body = JObject.FromObject(model);
            body["CaptchaKey"] = name;
            body["Captcha"] = await api.Captcha(name);
            await api.Post(null, url, body);
        }

        private async Task<JToken> SignUp(string token)
        {
            await WithCaptcha("/api/account/signup", new { UserName = name, Email = name + "@localhost", MasterCompany = new { TenantCode = name } });
            // Picks this test's registration out of the super admin's list by user name.
            return (await api.Get(token, S + "getregistrations"))["Data"].Single(u => (string)u["UserName"] == name);
        }

        /// <summary>
        /// Reads the activation code mailed to this address. The value it returns is used as the
        /// path segment for createpassword.
        /// </summary>
        private Task<JToken> Activation() => api.Get(null, $"/api/account/registrationactivation/{api.MailCode(name + "@localhost", "activation")}");

        /// <summary>
        /// Returns only the status code, so tests can check requests that are expected to fail.
        /// </summary>
        private async Task<HttpStatusCode> Status(string token, string url, object body) => (await api.Client(token).PostAsJsonAsync(url, body)).StatusCode;

        [Fact]
        public async Task SignedUpUserGetsNoTokenUntilApproved()
        {
            var token = await api.SuperAdminToken();
            var registration = await SignUp(token);
            Assert.Contains(name, (string)(await api.Post(token, S + "sendactivationlink", registration))["Value"]);
            await WithCaptcha($"/api/account/createpassword/{await Activation()}", new { Password = "Pass#1", ConfirmPassword = "Pass#1" });
            // Before approval the password works but no token is issued.
            Assert.Null((await api.SignIn(name, "Pass#1"))["Token"].Value<string>());
            await api.Post(token, S + "processregistration", registration);
            var auth = await api.SignIn(name, "Pass#1");
            Assert.Equal(registration["MasterCompany"]["CompanyGuid"], auth["MasterCompanyGuid"]);
            // The approved user signs in to the registered company with 6 modules.
            Assert.Equal(6, auth["Modules"].Count());
        }

        [Fact]
        public async Task RegistrationAndMasterCompanyDelete()
        {
            var token = await api.SuperAdminToken();
            var registration = await SignUp(token);
            Assert.True((bool)await api.Delete(token, $"{S}deleteregistration/{registration["UserGuid"]}/{registration["RegistrationGuid"]}"));
            // Once the registration is deleted, its activation code answers False.
            Assert.Equal("False", (await Activation()).ToString());
            await api.Post(token, S + "createmastercompany", new { TenantCode = name, Modules = "FOREX,Reports" });
            // The same tenant code in upper case is rejected, so codes clash regardless of case.
            Assert.Equal(HttpStatusCode.BadRequest, await Status(token, S + "createmastercompany", new { TenantCode = name.ToUpper() }));
            var guid = (await api.Get(token, S + "getmastercompanies"))["Data"].Single(c => (string)c["TenantCode"] == name)["CompanyGuid"];
            await api.Post(token, S + "savemastercompanysetting", new { MasterCompanyGuid = guid });
            // The later save's MaxUsers is the value read back.
            await api.Post(token, S + "savemastercompanysetting", new { MasterCompanyGuid = guid, MaxUsers = 9 });
            Assert.Equal(9, (int)(await api.Get(token, $"{S}getmastercompanysetting/{guid}"))["MaxUsers"]);
            Assert.True((bool)await api.Delete(token, $"{S}deletemastercompany/{guid}"));
        }

        [Fact]
        public async Task MovedUserSignsInToTheNewTenant()
        {
            var token = await api.SuperAdminToken();
            var (standard, from, user) = await api.NewTenantUser(UserRole.Standard);
            var (admin, to, _) = await api.NewTenantUser(modules: "FOREX");
            foreach (var other in new[] { standard, admin })
            {
                // Neither tenant token may call super-admin routes.
                Assert.Equal(HttpStatusCode.Unauthorized, (await api.Client(other).GetAsync(S + "getauthusers")).StatusCode);
            }
            // With from and to swapped, the user is not found in the given tenant.
            Assert.Equal(HttpStatusCode.NotFound, await Status(token, $"{S}updateauthuser/{user}/{to}/{from}", new { }));
            await api.Post(token, $"{S}updateauthuser/{user}/{from}/{to}", new { });
            // After the move the user's own password signs in to the target tenant.
            var auth = await api.SignIn(ApiFactory.UserName(user), "Pass#word1");
            Assert.Equal(to, (Guid)auth["MasterCompanyGuid"]);
        }
    }
}
