/*
 * Data shapes for users and sign-in: the stored User row with its sign-up and password fields, the
 * credentials sent to sign in, the UserAuth reply returned to the client, per-user data blobs, and
 * log entries with their paged query. User, UserData and Log inherit MasterCompanyGuid from
 * Entity, which ties each row to a tenant. Modules travels as a comma-separated string on User but
 * as a list of Module values in UserAuth.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using LanneDor.MELTANIA.Common;

namespace LanneDor.MELTANIA.ViewModels
{
    public class User : Entity
    {
        public Guid? UserGuid { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// New users start with the Standard role unless the request sets another.
        /// </summary>
        public UserRole UserRole { get; set; } = UserRole.Standard;
        /// <summary>Comma-separated Module names, as they go into the token.</summary>
        public string Modules { get; set; }
        public bool? IsActive { get; set; }
        public bool? IsApproved { get; set; }
        public bool? IsLocked { get; set; }
        public bool? IsPasswordResetRequired { get; set; }
        /// <summary>Set on sign-up: the registration waiting for approval.</summary>
        public Guid? RegistrationGuid { get; set; }
        public DateTime? CreatedDate { get; set; }
        /// <summary>
        /// Newtonsoft's JsonIgnore applies in both directions: the hash and the one-time codes are
        /// never written to responses and are never read from request bodies.
        /// </summary>
        [JsonIgnore] public string PasswordHash { get; set; }
        [JsonIgnore] public Guid? ActivationCode { get; set; }
        [JsonIgnore] public Guid? ResetCode { get; set; }

        /// <summary>
        /// These are not database columns; they exist only on the object and in JSON, so nothing
        /// set here is stored with the user row.
        /// </summary>
        [NotMapped] public string Password { get; set; }
        [NotMapped] public string ConfirmPassword { get; set; }
        [NotMapped] public string OldPassword { get; set; }
        [NotMapped] public string Captcha { get; set; }
        [NotMapped] public string CaptchaKey { get; set; }
        /// <summary>The master company asked for on sign-up; stored as a Company row with RegistrationGuid.</summary>
        public Company MasterCompany { get; set; }
    }

    public class AuthCreds
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class UserAuth
    {
        public string Token { get; set; }
        public Guid? UserGuid { get; set; }
        public string UserName { get; set; }
        public string FullName { get; set; }
        public UserRole? UserRole { get; set; }
        public List<Module> Modules { get; set; }
        public Guid? MasterCompanyGuid { get; set; }
        public bool? IsPasswordResetRequired { get; set; }
        public Guid? AuthGuid { get; set; }
        public DateTime? Timestamp { get; set; }
    }

    public class UserData : Entity
    {
        public Guid? UserDataGuid { get; set; }
        public Guid? UserGuid { get; set; }
        public UserDataType UserDataType { get; set; }
        public string Data { get; set; }
    }

    public class Log : Entity
    {
        public Guid? LogGuid { get; set; }
        public LogTypes LogType { get; set; }
        public string Message { get; set; }
        public Guid? UserGuid { get; set; }
        public string UserName { get; set; }
        public DateTime LogDate { get; set; }
    }

    /// <summary>
    /// Each filter is nullable, so a request can leave out any of them and send only the paging
    /// fields it inherits from DataTableRequest.
    /// </summary>
    public class LogRequest : DataTableRequest
    {
        public LogTypes? LogType { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
    }
}
