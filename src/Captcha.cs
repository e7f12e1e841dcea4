/*
 * Extension methods on IDistributedCache that issue and check a captcha. Get stores the uppercased
 * result of Helper.GetRandomString(6) under the caller's key for one day and returns it drawn as
 * PNG bytes. IsValid compares a submitted answer with that stored text, and Clear removes it.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using Microsoft.Extensions.Caching.Distributed;
using LanneDor.MELTANIA.Common;

namespace LanneDor.MELTANIA.Web.API
{
    public static class Captcha
    {
        public static byte[] Get(this IDistributedCache cache, string key)
        {
            var cacheHelper = new CacheHelper(cache);
            var words = Helper.GetRandomString(6).ToUpper();

            cacheHelper.Set(key, words, TimeSpan.FromDays(1));

            using (var image = CaptchaImage.GetImage(words))
            {
                using (var stream = new MemoryStream())
                {
                    image.Save(stream, ImageFormat.Png);
                    return stream.ToArray();
                }
            }
        }

        public static bool IsValid(this IDistributedCache cache, string key, string captcha)
        {
            var cacheHelper = new CacheHelper(cache);

            var isValid = false;
            var captchaResult = cacheHelper.Get<string>(key);

            // The match is exact and case-sensitive, so a lowercase answer fails against the
            // uppercased stored text; a missing stored value or an empty answer also fails.
            if (string.IsNullOrEmpty(captchaResult) || string.IsNullOrEmpty(captcha) || captchaResult != captcha) { isValid = false; }
            else if (captchaResult == captcha) { isValid = true; }

            return isValid;
        }

        public static void Clear(this IDistributedCache cache, string key)
        {
            var cacheHelper = new CacheHelper(cache);
            cacheHelper.Remove(key);
        }

    }
}
