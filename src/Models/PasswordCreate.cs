using System;

namespace LanneDor.MELTANIA.Web.API.Models
{
    public enum PasswordCreateType { Registration = 1, PasswordChange = 2 }

    /// <summary>Kept in the cache under a one-time guid until the user sets a password.</summary>
    public class PasswordCreate
    {
        public Guid UserGuid { get; set; }
        public PasswordCreateType Action { get; set; }
    }
}
