/*
 * Signs users in and runs their own accounts. AuthenticateUser checks a name and password against
 * the stored hash and the account flags, and SignIn turns the accepted user into a signed token
 * carrying role, modules, user and master company. Registration, activation and password reset
 * each work through a Guid code stored on the user and mailed as a link; a later activate or
 * validate call clears that code. The context's UserGuid scopes password changes and the per-type
 * user data entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.DataAccessObjects;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.BusinessObjects
{
    public class AccountBO : IAccount
    {
        /// <summary>
        /// Static, so all instances share one hasher; each hash or verify call is given the user
        /// and password it works on.
        /// </summary>
        private static readonly PasswordHasher<User> Hasher = new();
        private readonly MeltaniaContext db;
        private readonly AppSetting setting;

        public AccountBO(MeltaniaContext context, AppSetting appSetting)
        {
            db = context;
            setting = appSetting;
        }

        /// <summary>The name a role goes into the token under.</summary>
        public static string RoleName(UserRole role) => new[] { "", "SuperAdmin", "Admin", "Standard" }[(int)role];

        public static void SendActivationMail(AppSetting setting, User user)
        {
            Helper.SendMail(setting.Mail, user.Email, "Activate your account",
                $"<p>Dear {user.FirstName},</p><p>Please activate your account: <a href=\"{setting.WebUrl}/activation/{user.ActivationCode}\">{setting.WebUrl}/activation/{user.ActivationCode}</a></p>");
        }

        /// <summary>
        /// EF Core's IgnoreQueryFilters drops the context's global filters, so these lookups find a
        /// user in any tenant, and user names are checked as unique across this same set.
        /// </summary>
        private IQueryable<User> AllUsers => db.Users.IgnoreQueryFilters();

        public User AuthenticateUser(AuthCreds model)
        {
            var user = AllUsers.FirstOrDefault(u => u.UserName == model.UserName);
            // A missing user, a user with no password yet (as RegisterUser leaves one) and a wrong
            // password fail alike, so the caller cannot tell them apart; SuccessRehashNeeded is
            // not Failed and passes.
            if (user == null || user.PasswordHash == null
                || Hasher.VerifyHashedPassword(user, user.PasswordHash, model.Password ?? "") == PasswordVerificationResult.Failed)
            {
                // The user is null here for an unknown name; the message still records the name
                // tried.
                db.WriteLog(LogTypes.LoginFailed, $"Sign-in failed for {model.UserName}", user);
                return null;
            }
            // The flags are nullable: a null IsLocked counts as unlocked, while a null IsActive or
            // IsApproved refuses the sign-in, since only true passes.
            if (user.IsLocked == true || user.IsActive != true || user.IsApproved != true)
            {
                db.WriteLog(LogTypes.LoginFailed, "Sign-in refused: the account is locked, not activated or not approved", user);
                return null;
            }
            return user;
        }

        public UserAuth SignIn(User user)
        {
            // ToModules converts the stored Modules value; the result goes into the token as one
            // comma-joined claim and into the response as a list.
            var modules = user.Modules.ToModules();
            // mastercompanyguid is an empty string for a user with no master company, such as one
            // fresh from RegisterUser.
            var claims = new[]
            {
                new Claim("userrole", RoleName(user.UserRole)),
                new Claim("usermodules", string.Join(",", modules)),
                new Claim("userguid", user.UserGuid.ToString()),
                new Claim("mastercompanyguid", user.MasterCompanyGuid?.ToString() ?? "")
            };
            // The token is signed with HMAC-SHA256 over the UTF-8 bytes of the configured key, and
            // it expires JwtExpiryMinutes after now, in UTC.
            var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(claims),
                Expires = DateTime.UtcNow.AddMinutes(setting.JwtExpiryMinutes),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(setting.JwtKey)), SecurityAlgorithms.HmacSha256)
            });
            db.WriteLog(LogTypes.Login, "Signed in", user);
            // FullName is trimmed, so a first name with no last name gives that name with no
            // trailing space.
            return new UserAuth
            {
                Token = token, UserGuid = user.UserGuid, UserName = user.UserName, FullName = $"{user.FirstName} {user.LastName}".Trim(),
                UserRole = user.UserRole, Modules = modules, MasterCompanyGuid = user.MasterCompanyGuid, Timestamp = DateTime.UtcNow
            };
        }

        public Task<Guid?> GetMasterCompanyGuid(string tenant)
        {
            // Both sides are lowered, so tenant codes match without regard to case. The result is
            // null when no master company has the code, and no query filter narrows the search.
            return db.Companies.IgnoreQueryFilters().Where(c => c.IsMaster == true && c.TenantCode.ToLower() == tenant.ToLower())
                .Select(c => c.CompanyGuid).FirstOrDefaultAsync();
        }

        public bool RegisterUser(User model)
        {
            // An empty name, or one any user of any tenant already has, returns false and adds
            // nothing.
            if (string.IsNullOrEmpty(model.UserName) || AllUsers.Any(u => u.UserName == model.UserName)) { return false; }
            var registrationGuid = Guid.NewGuid();
            // The sent company, or a blank one, is stored as an inactive non-master with no master
            // of its own; the shared registrationGuid ties it to the user.
            var company = model.MasterCompany ?? new Company();
            company.CompanyGuid = Guid.NewGuid();
            company.MasterCompanyGuid = null;
            company.IsMaster = false;
            company.IsActive = false;
            company.RegistrationGuid = registrationGuid;
            db.Companies.Add(company);

            model.UserGuid = Guid.NewGuid();
            model.MasterCompanyGuid = null;
            // The registrant becomes an inactive, unapproved Admin with no password and no master
            // company. The ActivationCode is what the mailed link carries.
            model.UserRole = UserRole.Admin;
            model.RegistrationGuid = registrationGuid;
            model.IsActive = false;
            model.IsApproved = false;
            model.IsLocked = false;
            model.IsPasswordResetRequired = false;
            model.ActivationCode = Guid.NewGuid();
            model.CreatedDate = DateTime.UtcNow;
            model.PasswordHash = null;
            db.Users.Add(model);
            // One SaveChanges stores the company and the user together, before the mail goes out
            // with the code its link uses.
            db.SaveChanges();
            SendActivationMail(setting, model);
            db.WriteLog(LogTypes.UserRegistered, $"Registered {model.UserName} for {company.CompanyName}", model);
            return true;
        }

        public User ValidateActivation(Guid activationCode)
        {
            // Only looks the user up and returns null for an unknown code. The code stays valid
            // until ActivateUserAccount clears it.
            return AllUsers.FirstOrDefault(u => u.ActivationCode == activationCode);
        }

        public User UpdateUserPassword(Guid userGuid, string password, string confirmPassword, bool isPasswordResetRequired, bool isUnlockAccount)
        {
            var user = AllUsers.FirstOrDefault(u => u.UserGuid == userGuid);
            // Returns null without change for an unknown user, an empty password or a confirmation
            // that differs.
            if (user == null || string.IsNullOrEmpty(password) || password != confirmPassword) { return null; }
            user.PasswordHash = Hasher.HashPassword(user, password);
            // The reset flag is set as asked either way, but the lock is only ever cleared here,
            // never set.
            user.IsPasswordResetRequired = isPasswordResetRequired;
            if (isUnlockAccount)
            {
                user.IsLocked = false;
            }
            db.SaveChanges();
            db.WriteLog(LogTypes.ChangePassword, "Password created", user);
            return user;
        }

        public void ActivateUserAccount(Guid userGuid, bool isApproved)
        {
            // First throws when no user has this Guid. Clearing the code means ValidateActivation
            // finds nobody for the old link afterwards.
            var user = AllUsers.First(u => u.UserGuid == userGuid);
            user.IsActive = true;
            user.IsApproved = isApproved;
            user.ActivationCode = null;
            db.SaveChanges();
            db.WriteLog(LogTypes.AccountActivation, "Account activated", user);
        }

        public void ResetPassword(string userName)
        {
            var user = AllUsers.FirstOrDefault(u => u.UserName == userName);
            // An unknown name returns quietly, with no mail and no log.
            if (user == null) { return; }
            // Each request replaces the code, so only the newest mailed link still matches
            // ValidatePasswordReset. The code is saved before the mail goes out.
            user.ResetCode = Guid.NewGuid();
            db.SaveChanges();
            Helper.SendMail(setting.Mail, user.Email, "Reset your password",
                $"<p>Dear {user.FirstName},</p><p>Please reset your password: <a href=\"{setting.WebUrl}/resetpassword/{user.ResetCode}\">{setting.WebUrl}/resetpassword/{user.ResetCode}</a></p>");
            db.WriteLog(LogTypes.PasswordReset, "Password reset requested", user);
        }

        public User ValidatePasswordReset(Guid resetCode)
        {
            var user = AllUsers.FirstOrDefault(u => u.ResetCode == resetCode);
            if (user != null)
            {
                // The code is cleared on first use, so a second call with it returns null; the
                // user returned already has ResetCode null.
                user.ResetCode = null;
                db.SaveChanges();
            }
            return user;
        }

        public bool ChangePassword(User model)
        {
            // The user is found by the context's UserGuid, not by the model's, and the old
            // password must verify before the new one is hashed in.
            var user = AllUsers.FirstOrDefault(u => u.UserGuid == db.UserGuid);
            if (user == null || string.IsNullOrEmpty(model.Password) || model.Password != model.ConfirmPassword
                || Hasher.VerifyHashedPassword(user, user.PasswordHash, model.OldPassword ?? "") == PasswordVerificationResult.Failed)
            {
                return false;
            }
            user.PasswordHash = Hasher.HashPassword(user, model.Password);
            db.SaveChanges();
            db.WriteLog(LogTypes.ChangePassword, "Password changed", user);
            return true;
        }

        /// <summary>
        /// Every user data call is limited to the context's user and one data type.
        /// </summary>
        private IQueryable<UserData> MyData(UserDataType userDataType) => db.UserDatas.Where(d => d.UserGuid == db.UserGuid && d.UserDataType == userDataType);

        public List<UserData> GetUserData(UserDataType userDataType)
        {
            return MyData(userDataType).ToList();
        }

        /// <summary>A user keeps one entry of each type; saving replaces it.</summary>
        public void SaveUserData(UserData userData)
        {
            // Only the first matching row is updated, while DeleteUserData removes every row of
            // the type.
            var existing = MyData(userData.UserDataType).FirstOrDefault();
            if (existing == null)
            {
                // The new row always takes the context's user, whatever UserGuid the passed entry
                // has.
                db.UserDatas.Add(new UserData { UserDataGuid = Guid.NewGuid(), UserGuid = db.UserGuid, UserDataType = userData.UserDataType, Data = userData.Data });
            }
            else
            {
                existing.Data = userData.Data;
            }
            db.SaveChanges();
        }

        public void DeleteUserData(UserDataType userDataType)
        {
            db.UserDatas.RemoveRange(MyData(userDataType));
            db.SaveChanges();
        }
    }
}
