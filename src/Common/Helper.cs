/*
 * String and mail utilities: random codes from a cryptographic generator, the JSON settings the
 * cache uses, display text and module lists from enum names, SMTP or pickup-folder mail, a
 * tenant-code check and file content types by extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LanneDor.MELTANIA.Common
{
    public static class Helper
    {
        /// <summary>
        /// These 32 characters leave out I, O, 0 and 1; each position of a random string is drawn
        /// uniformly from them.
        /// </summary>
        private const string Characters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public static string GetRandomString(int length)
        {
            // A length of 0 gives an empty string, and a negative one throws when the array is
            // made.
            var chars = new char[length];
            for (var i = 0; i < length; i++)
            {
                chars[i] = Characters[RandomNumberGenerator.GetInt32(Characters.Length)];
            }
            return new string(chars);
        }

        public static JsonSerializerSettings GetJsonSettings()
        {
            // A new instance is made on each call; names stay as declared in C# with no camel
            // case, reference loops are skipped rather than thrown on, and null members are
            // written.
            return new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver(),
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                NullValueHandling = NullValueHandling.Include
            };
        }

        /// <summary>"HALF_YEARLY" and "AccountActivation" become "Half Yearly" and "Account Activation".</summary>
        public static string ToTitleCase(this string value)
        {
            // The split runs before lowercasing because afterwards no lower-to-upper boundary is
            // left; acronyms lose their capitals, so "CM_FORWARD_OUTSTANDING" gives "Cm Forward
            // Outstanding", and a null value throws.
            var words = Regex.Replace(value.Replace('_', ' '), "(?<=[a-z])(?=[A-Z])", " ");
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(words.ToLowerInvariant());
        }

        /// <summary>The modules of a comma-separated list of Module names, as companies and users store them.</summary>
        public static List<Module> ToModules(this string modules)
        {
            // Null gives an empty list, and "FOREX, Reports,,FOREX" gives [FOREX, Reports]; names
            // match case-sensitively, a number such as "1" parses as FOREX, and an unknown name
            // throws.
            return (modules ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Enum.Parse<Module>).Distinct().ToList();
        }

        /// <summary>Sends one HTML mail through the SMTP settings; a pickup folder in settings takes the place of a server.</summary>
        public static void SendMail(MailSetting setting, string to, string subject, string body)
        {
            using var client = new SmtpClient(setting.Host ?? "localhost", setting.Port == 0 ? 25 : setting.Port);
            if (!string.IsNullOrEmpty(setting.PickupDirectory))
            {
                // SmtpClient needs the folder to exist and its path to be absolute, hence
                // CreateDirectory and GetFullPath; with a pickup folder, the host and port go
                // unused.
                System.IO.Directory.CreateDirectory(setting.PickupDirectory);
                client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                client.PickupDirectoryLocation = System.IO.Path.GetFullPath(setting.PickupDirectory);
            }
            using var message = new MailMessage(setting.From, to, subject, body) { IsBodyHtml = true };
            client.Send(message);
        }
    }

    public static class Validations
    {
        /// <summary>A tenant code is 2 to 50 letters, digits, '-' or '_'.</summary>
        public static bool IsValidTenant(string tenant)
        {
            // Null gives false.
            return Regex.IsMatch(tenant ?? "", "^[A-Za-z0-9_-]{2,50}$");
        }
    }

    public static class ContentTypeHelper
    {
        /// <summary>
        /// One shared provider, built once, maps file extensions to MIME types.
        /// </summary>
        private static readonly Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider Provider = new();

        public static string GetContentType(string fileName)
        {
            // A null name, a missing extension or an unknown one yields
            // "application/octet-stream".
            return Provider.TryGetContentType(fileName ?? "", out var contentType) ? contentType : "application/octet-stream";
        }
    }
}
