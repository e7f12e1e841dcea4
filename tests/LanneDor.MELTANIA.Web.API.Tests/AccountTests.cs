/*
 * Drives the account endpoints end to end through the shared ApiFactory: sign-in, first-time and
 * reset password creation, captcha images, self sign-up with mailed activation, password change
 * and per-user saved data. Captchas are solved by reading the expected text from the cache with
 * api.Captcha, and mailed links are found in the pickup folder with api.MailCode, so each flow
 * runs request by request as a person would. Most tests make their own users under fresh Guids,
 * while the first one changes the seeded superadmin's password in the database all tests share.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Newtonsoft.Json.Linq;
using Xunit;
using LanneDor.MELTANIA.DataAccessObjects;

namespace LanneDor.MELTANIA.Web.API.Tests
{
    [Collection("api")]
    public class AccountTests
    {
        private readonly ApiFactory api;

        public AccountTests(ApiFactory factory)
        {
            api = factory;
        }

        /// <summary>
        /// Each call takes a fresh captcha key and solves it through api.Captcha; ConfirmPassword
        /// falls back to the password when confirm is null.
        /// </summary>
        private async Task<JToken> CreatePassword(Guid guid, string password, string confirm = null)
        {
            var key = Guid.NewGuid().ToString();
            return await api.Post(null, $"/api/account/createpassword/{guid}", new { Password = password, ConfirmPassword = confirm ?? password, CaptchaKey = key, Captcha = await api.Captcha(key) });
        }

        /// <summary>
        /// Returns the raw reply as text: a thank-you message on success and "False" when the user
        /// name is already taken, as the test below asserts; the tenant code is the user name.
        /// </summary>
        private async Task<string> SignUp(string userName)
        {
            var key = Guid.NewGuid().ToString();
            var result = await api.Post(null, "/api/account/signup", new { UserName = userName, Email = userName + "@localhost", FirstName = "New", CaptchaKey = key, Captcha = await api.Captcha(key), MasterCompany = new { CompanyName = "Co " + userName, TenantCode = userName } });
            return result.ToString();
        }

        [Fact]
        public async Task SeededSuperAdminSetsPasswordOnFirstSignInThenGetsSignedToken()
        {
            // A wrong password still answers with a success status, but with a null Token.
            Assert.Null((await api.SignIn("superadmin", "wrong"))["Token"].Value<string>());
            var first = await api.SignIn("superadmin", "ChangeMe#1");
            // The seeded account's first sign-in with its initial password yields no token, only
            // IsPasswordResetRequired and an AuthGuid to set a new password with.
            Assert.True((bool)first["IsPasswordResetRequired"]);
            Assert.Null(first["Token"].Value<string>());

            var reply = await CreatePassword((Guid)first["AuthGuid"], "Super#Pass2");
            Assert.Equal("New password created successfully.", (string)reply["Value"]);
            var auth = await api.SignIn("superadmin", "Super#Pass2");
            // JsonWebToken only parses the token here, so its claims can be read without a signing
            // key.
            var token = new JsonWebToken((string)auth["Token"]);
            Assert.Equal("SuperAdmin", token.GetClaim("userrole").Value);
            Assert.Contains("FOREX", token.GetClaim("usermodules").Value);
            Assert.Equal((string)auth["UserGuid"], token.GetClaim("userguid").Value);
            // The seeded superadmin belongs to no tenant, so its master company claim is empty.
            Assert.Equal("", token.GetClaim("mastercompanyguid").Value);
            Assert.Equal(6, auth["Modules"].Count());

            // The one-time guid is spent.
            var again = await api.Client().PostAsJsonAsync($"/api/account/createpassword/{first["AuthGuid"]}", new { Password = "x", ConfirmPassword = "x", CaptchaKey = "k", Captcha = await api.Captcha("k") });
            // The status is read from the raw response because api.Post fails the test on any
            // non-success status.
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        }

        [Fact]
        public async Task CaptchaIsAPngOfSixCharacters()
        {
            var response = await api.Client().GetAsync("/api/account/getcaptcha?key=captcha-test");
            var bytes = await response.Content.ReadAsByteArrayAsync();
            // The first four bytes must match a fixed signature, and the last chunk's type must be
            // IEND; a PNG chunk ends with a four-byte CRC, so that type sits eight bytes from the
            // end.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, bytes.Take(4).ToArray());
            Assert.Equal("IEND", System.Text.Encoding.ASCII.GetString(bytes, bytes.Length - 8, 4));
            // Six is the length of the text the server cached under the key.
            Assert.Equal(6, (await api.Captcha("captcha-test")).Length);
        }

        [Fact]
        public async Task SignUpActivateAndCreatePasswordLeavesAccountWaitingForApproval()
        {
            // With a captcha key that was never issued, sign-up is refused with BadRequest and the
            // text "Invalid Captcha".
            var wrong = await api.Client().PostAsJsonAsync("/api/account/signup", new { UserName = "nobody", CaptchaKey = "none", Captcha = "ABCDEF" });
            Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
            Assert.Contains("Invalid Captcha", await wrong.Content.ReadAsStringAsync());

            // Eight hex characters of a new Guid keep the user name unique among the tests sharing
            // the database.
            var userName = "signup" + Guid.NewGuid().ToString("N")[..8];
            Assert.Contains("Thank you for registering", await SignUp(userName));
            Assert.Equal("False", await SignUp(userName));

            // The activation code comes from the link mailed to the new address; the endpoint
            // answers with the Guid that createpassword takes, and with False for an unknown code.
            var guid = await api.Get(null, $"/api/account/registrationactivation/{api.MailCode(userName + "@localhost", "activation")}");
            Assert.Equal("False", (await api.Get(null, $"/api/account/registrationactivation/{Guid.NewGuid()}")).ToString());
            var reply = await CreatePassword((Guid)guid, "Pass#1");
            // Setting the password does not open sign-in: the reply says the account awaits
            // approval and sign-in gives no token.
            Assert.Contains("waiting for approval", (string)reply["Value"]);
            Assert.Null((await api.SignIn(userName, "Pass#1"))["Token"].Value<string>());
        }

        [Fact]
        public async Task PasswordResetMailsALinkThatSetsANewPasswordAndUnlocks()
        {
            var (_, _, userGuid) = await api.NewTenantUser();
            var userName = ApiFactory.UserName(userGuid);
            using (var scope = api.Services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<MeltaniaContext>();
                // The lock is set straight in the database, so the sign-in below fails before any
                // reset.
                db.Users.Single(u => u.UserGuid == userGuid).IsLocked = true;
                db.SaveChanges();
            }
            Assert.Null((await api.SignIn(userName, "Pass#word1"))["Token"].Value<string>());

            var key = Guid.NewGuid().ToString();
            var unknown = await api.Post(null, "/api/account/resetpassword", new { UserName = "no-such-user", CaptchaKey = key, Captcha = await api.Captcha(key) });
            key = Guid.NewGuid().ToString();
            var known = await api.Post(null, "/api/account/resetpassword", new { UserName = userName, CaptchaKey = key, Captcha = await api.Captcha(key) });
            // Unknown and known user names get the same reply, so the response does not tell which
            // names exist.
            Assert.Equal(unknown.ToString(), known.ToString());

            var code = api.MailCode(userName + "@localhost", "resetpassword");
            var guid = await api.Get(null, $"/api/account/validatepasswordreset/{code}");
            // A reset code validates only once; the second request with the same code is refused.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Client().GetAsync($"/api/account/validatepasswordreset/{code}")).StatusCode);
            var mismatch = await api.Client().PostAsJsonAsync($"/api/account/createpassword/{guid}", new { Password = "a", ConfirmPassword = "b", CaptchaKey = "m", Captcha = await api.Captcha("m") });
            // Mismatched Password and ConfirmPassword are refused with BadRequest.
            Assert.Equal(HttpStatusCode.BadRequest, mismatch.StatusCode);

            key = Guid.NewGuid().ToString();
            // A second reset mails a new link; MailCode takes the newest mail, so the code used
            // below is not the one already spent.
            await api.Post(null, "/api/account/resetpassword", new { UserName = userName, CaptchaKey = key, Captcha = await api.Captcha(key) });
            guid = await api.Get(null, $"/api/account/validatepasswordreset/{api.MailCode(userName + "@localhost", "resetpassword")}");
            await CreatePassword((Guid)guid, "Fresh#1");
            // Signing in with the new password succeeds although the user was locked, so creating
            // the password also clears the lock.
            Assert.NotNull((await api.SignIn(userName, "Fresh#1"))["Token"].Value<string>());
        }

        [Fact]
        public async Task ChangePasswordNeedsTheOldOne()
        {
            var (token, _, userGuid) = await api.NewTenantUser();
            // Every test user starts with Pass#word1; a wrong OldPassword returns false rather
            // than an error status.
            Assert.False((bool)await api.Post(token, "/api/account/changepassword", new { OldPassword = "bad", Password = "New#1", ConfirmPassword = "New#1" }));
            Assert.True((bool)await api.Post(token, "/api/account/changepassword", new { OldPassword = "Pass#word1", Password = "New#1", ConfirmPassword = "New#1" }));
            Assert.NotNull((await api.SignIn(ApiFactory.UserName(userGuid), "New#1"))["Token"].Value<string>());
        }

        [Fact]
        public async Task UserDataIsKeptPerUserAndType()
        {
            var (token, tenant, _) = await api.NewTenantUser();
            var (other, _, _) = await api.NewTenantUser(tenant: tenant);
            await api.Post(token, "/api/account/saveuserdata", new { UserDataType = 1, Data = "[\"USDINR\"]" });
            // The second save of the same type replaces the first, so one row with the second data
            // remains.
            await api.Post(token, "/api/account/saveuserdata", new { UserDataType = 1, Data = "[\"EURINR\"]" });
            var data = await api.Get(token, "/api/account/getuserdata/1");
            Assert.Equal("[\"EURINR\"]", (string)data.Single()["Data"]);
            // Another user of the same tenant sees none of this user's data.
            Assert.Empty(await api.Get(other, "/api/account/getuserdata/1"));
            await api.Delete(token, "/api/account/deleteuserdata/1");
            Assert.Empty(await api.Get(token, "/api/account/getuserdata/1"));
            Assert.True((bool)await api.Post(token, "/api/account/logout", new { }));
        }
    }
}
