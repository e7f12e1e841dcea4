/*
 * Serves the account endpoints of an ASP.NET Core JSON API: tenant logo lookup, sign-in,
 * captcha-guarded sign-up and password reset, account activation, password creation and per-user
 * data storage. The distributed cache links the steps. The captcha helpers read it by a
 * client-supplied key, and one-time PasswordCreate tickets are stored in it under a fresh GUID. A
 * ticket is issued by AuthenticateUser (when a reset is required), RegistrationActivation or
 * ValidatePasswordReset, and CreatePassword consumes it once. Business rules and persistence sit
 * behind IAccount and IFile.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Distributed;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.ViewModels;
using LanneDor.MELTANIA.Web.API.Models;
using Claim = System.Security.Claims.Claim;
using ClaimTypes = System.Security.Claims.ClaimTypes;

namespace LanneDor.MELTANIA.Web.API.Controllers
{
    [ApiController]
    [Produces("application/json")]
    [Consumes("application/json")]
    public class AccountController : ControllerBase
    {
        private readonly IAccount iAccount;
        private readonly IFile iFile;
        /// <summary>
        /// Holds both the captcha entries and the password-creation tickets, so both flows depend
        /// on the same distributed cache.
        /// </summary>
        private readonly IDistributedCache iCache;

        public AccountController(IAccount account, IFile file, IDistributedCache cache)
        {
            iAccount = account;
            iFile = file;
            iCache = cache;
        }

        [Route("api/account/getlogo/{tenant}")]
        [HttpGet]
        public async Task<ActionResult<string>> GetLogo(string tenant)
        {
            // Rejects a null or empty tenant, or one that fails IsValidTenant, before any lookup
            // runs.
            if (String.IsNullOrEmpty(tenant) || !Validations.IsValidTenant(tenant))
            {
                return BadRequest("Invalid tenant");
            }

            var masterCompanyGuid = await iAccount.GetMasterCompanyGuid(tenant);

            // A null master company GUID means the tenant is unknown, which gives a 404 rather
            // than an empty logo.
            if (masterCompanyGuid != null)
            {
                string logo = iFile.GetLogo(masterCompanyGuid);

                return Ok(new ObjectResult(logo));
            }
            else
            {
                return NotFound("Tenant not found!");
            }
        }

        [Route("api/account/authenticateuser")]
        [HttpPost]
        public ActionResult<UserAuth> AuthenticateUser(AuthCreds model)
        {
            var result = new UserAuth();

            // A null user means authentication failed; the method still returns 200 with a default
            // UserAuth.
            var user = iAccount.AuthenticateUser(model);

            if (user != null)
            {
                // Only an explicit true sends the user down this path; null or false signs them in
                // normally.
                if (user.IsPasswordResetRequired.HasValue && user.IsPasswordResetRequired.Value)
                {
                    result.IsPasswordResetRequired = user.IsPasswordResetRequired;
                    // The client must send this GUID as the id to createpassword, where the ticket
                    // is looked up and removed.
                    result.AuthGuid = Guid.NewGuid();
                    var cacheHelper = new CacheHelper(iCache);
                    // Marked as PasswordChange, so CreatePassword will also unlock the account.
                    // UserGuid.Value throws if the authenticated user has no GUID.
                    cacheHelper.Set(result.AuthGuid.ToString(), new PasswordCreate { UserGuid = user.UserGuid.Value, Action = PasswordCreateType.PasswordChange });
                    result.Timestamp = DateTime.UtcNow;
                }
                else
                    result = iAccount.SignIn(user);
            }

            return Ok(result);
        }

        [Route("api/account/getcaptcha")]
        [HttpGet]
        public ActionResult GetCaptcha(string key)
        {
            byte[] bytes = Captcha.Get(iCache, key);
            return File(bytes, "image/png");
        }

        [Route("api/account/signup")]
        [HttpPost]
        public ActionResult RegisterUser(User model)
        {
            // A bad captcha throws ExceptionEx instead of returning a status code, so the client
            // sees whatever that exception maps to.
            if (!Captcha.IsValid(iCache, model.CaptchaKey, model.Captcha))
            {
                throw new ExceptionEx("Invalid Captcha");
            }

            var result = iAccount.RegisterUser(model);

            // The captcha is cleared only after RegisterUser returns. If registration throws, the
            // same captcha can be submitted again.
            Captcha.Clear(iCache, model.CaptchaKey);

            // On success the body is an HTML message; on failure it is Ok(false).
            return (result) ? Ok(new ObjectResult(@"<p>Thank you for registering! A confirmation email has been sent to your email address. <br/><br/>Please click on the link in that email to activate your account.</p>")) : Ok(result);

        }

        [Route("api/account/registrationactivation/{activationCode}")]
        [HttpGet]
        public ActionResult RegistrationActivation(Guid activationCode)
        {
            var user = iAccount.ValidateActivation(activationCode);
            if (user != null)
            {
                // Issues a Registration ticket. Its GUID is what CreatePassword later takes as the
                // id.
                Guid newAuthGuid = Guid.NewGuid();
                var cacheHelper = new CacheHelper(iCache);
                cacheHelper.Set(newAuthGuid.ToString(), new PasswordCreate { UserGuid = user.UserGuid.Value, Action = PasswordCreateType.Registration } );
                return Ok(newAuthGuid);
            }

            // An invalid or used activation code gives Ok(false), whereas ValidatePasswordReset
            // throws in the same case.
            return Ok(false);
        }

        [Route("api/account/createpassword/{id}")]
        [HttpPost]
        public ActionResult CreatePassword(Guid id, User model)
        {
            if (!Captcha.IsValid(iCache, model.CaptchaKey, model.Captcha))
            {
                throw new ExceptionEx("Invalid Captcha");
            }

            var cacheHelper = new CacheHelper(iCache);
            // An unknown or removed id gives null, and the request then falls through to the final
            // throw.
            var action = cacheHelper.Get<PasswordCreate>(id.ToString());
            var isUnlockAccount = false;

            if (action != null)
            {
                // The captcha and the ticket are both removed before the password update. The
                // ticket is therefore single-use even if the update fails.
                Captcha.Clear(iCache, model.CaptchaKey);
                cacheHelper.Remove(id.ToString());

                // For example, a PasswordChange ticket gives isUnlockAccount true, while a
                // Registration ticket leaves it false.
                if (action.Action == PasswordCreateType.PasswordChange)
                {
                    isUnlockAccount = true;
                }

                var updatedUser = iAccount.UpdateUserPassword(action.UserGuid, model.Password, model.ConfirmPassword, false, isUnlockAccount);

                if (updatedUser != null)
                {
                    if (action.Action == PasswordCreateType.Registration)
                    {
                        // A null IsApproved is treated as not approved.
                        iAccount.ActivateUserAccount(updatedUser.UserGuid.Value, updatedUser.IsApproved.HasValue ? updatedUser.IsApproved.Value : false);
                        // The pending-approval note is added unless IsApproved is true.
                        return Ok(new ObjectResult(@"Thank you for activating the account and creating your password." + ((updatedUser.IsApproved.HasValue && updatedUser.IsApproved.Value) ? "" : "<br/><br/>Your account is waiting for approval. Once your account is approved, you will be notified by an email.")));
                    }

                    return Ok(new ObjectResult("New password created successfully."));
                }
            }

            // Reached when the ticket is missing or UpdateUserPassword returned null.
            throw new ExceptionEx("Bad Request");
        }

        [Route("api/account/resetpassword")]
        [HttpPost]
        public ActionResult ResetPassword(User model)
        {
            if (!Captcha.IsValid(iCache, model.CaptchaKey, model.Captcha))
            {
                throw new ExceptionEx("Invalid Captcha");
            }

            // The response below is the same whatever ResetPassword finds, so it never reveals
            // whether the user name exists.
            iAccount.ResetPassword(model.UserName);

            Captcha.Clear(iCache, model.CaptchaKey);

            return Ok(new ObjectResult("Thank you for your password reset request." + "<br /><br/>" + "If this account exists in the system you will receive a password reset link shortly."));
        }

        [Route("api/account/validatepasswordreset/{resetCode}")]
        [HttpGet]
        public ActionResult ValidatePasswordReset(Guid resetCode)
        {
            // A valid reset code is exchanged for a PasswordChange ticket, the same kind that
            // AuthenticateUser issues.
            var user = iAccount.ValidatePasswordReset(resetCode);
            if (user != null)
            {
                Guid newAuthGuid = Guid.NewGuid();
                var cacheHelper = new CacheHelper(iCache);
                cacheHelper.Set(newAuthGuid.ToString(), new PasswordCreate { UserGuid = user.UserGuid.Value, Action = PasswordCreateType.PasswordChange });
                return Ok(newAuthGuid);
            }

            throw new ExceptionEx("Bad Request");
        }

        /// <summary>
        /// Only the Vendor and Admin roles may call this endpoint; the model is passed to
        /// IAccount.ChangePassword as is.
        /// </summary>
        [AuthorizeRole(UserRole.Vendor, UserRole.Admin)]
        [Route("api/account/changepassword")]
        [HttpPost]
        public ActionResult ChangePassword(User model)
        {
            var result = iAccount.ChangePassword(model);

            return Ok(result);
        }

        [Route("api/account/logout")]
        [HttpPost]
        public ActionResult Logout(UserAuth model)
        {
            return Ok(true);
        }

        /// <summary>
        /// This endpoint and the save and delete endpoints below take only a UserDataType or a
        /// payload. None of them takes a user id from the route.
        /// </summary>
        [AuthorizeRole(UserRole.Vendor, UserRole.Admin)]
        [Route("api/account/getuserdata/{userDataType}")]
        [HttpGet]
        public ActionResult GetUserData(UserDataType userDataType)
        {
            var result = iAccount.GetUserData(userDataType);

            return Ok(result);
        }

        [AuthorizeRole(UserRole.Vendor, UserRole.Admin)]
        [Route("api/account/saveuserdata")]
        [HttpPost]
        public ActionResult SaveUserData(UserData userData)
        {
            iAccount.SaveUserData(userData);

            // Returns true once SaveUserData completes without throwing; the method does not check
            // a result.
            return Ok(true);
        }

        [AuthorizeRole(UserRole.Vendor, UserRole.Admin)]
        [Route("api/account/deleteuserdata/{userDataType}")]
        [HttpDelete]
        public ActionResult DeleteUserData(UserDataType userDataType)
        {
            iAccount.DeleteUserData(userDataType);

            return Ok(true);
        }
    }

}
