/*
 * Plain holders for the program's settings with no logic of their own; Helper.SendMail reads the
 * MailSetting part.
 */
namespace LanneDor.MELTANIA.Common
{
    public class AppSetting
    {
        public string APIUrl { get; set; }
        public string WebUrl { get; set; }
        public string StoragePath { get; set; }
        public EncryptionKey EncryptionKey { get; set; }
        public string JwtKey { get; set; }
        /// <summary>
        /// Sixty minutes unless the settings supply another value.
        /// </summary>
        public int JwtExpiryMinutes { get; set; } = 60;
        public string LiveRateKey { get; set; }
        public MailSetting Mail { get; set; }
    }

    public class EncryptionKey
    {
        public string Key { get; set; }
        public string IV { get; set; }
    }

    public class MailSetting
    {
        public string From { get; set; }
        public string Host { get; set; }
        /// <summary>
        /// When Host is null SendMail uses localhost, and a Port of 0 means 25.
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// A non-empty path here makes SendMail write each mail as a file in that folder instead of
        /// contacting the server.
        /// </summary>
        public string PickupDirectory { get; set; }
    }
}
