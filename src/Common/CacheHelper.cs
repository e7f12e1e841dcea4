/*
 * Stores and reads typed values in an IDistributedCache by turning them into JSON strings with
 * Helper.GetJsonSettings and back again, so writes and reads agree on names and null handling.
 * Every entry expires at a fixed time, one day after it is written unless another span is given.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;

namespace LanneDor.MELTANIA.Common
{
    /// <summary>Values are kept in the distributed cache as JSON written with Helper.GetJsonSettings().</summary>
    public class CacheHelper
    {
        private readonly IDistributedCache cache;

        public CacheHelper(IDistributedCache distributedCache)
        {
            cache = distributedCache;
        }

        public void Set<T>(string key, T value, TimeSpan? expiry = null)
        {
            // Storing null writes the JSON text "null", which Get later turns back into default.
            cache.SetString(key, JsonConvert.SerializeObject(value, Helper.GetJsonSettings()), Options(expiry));
        }

        public Task SetAsync<T>(string key, T value, TimeSpan? expiry = null)
        {
            return cache.SetStringAsync(key, JsonConvert.SerializeObject(value, Helper.GetJsonSettings()), Options(expiry));
        }

        public T Get<T>(string key)
        {
            return Read<T>(cache.GetString(key));
        }

        public async Task<T> GetAsync<T>(string key)
        {
            return Read<T>(await cache.GetStringAsync(key).ConfigureAwait(false));
        }

        public void Remove(string key)
        {
            cache.Remove(key);
        }

        /// <summary>
        /// A missing or empty entry gives default(T), so for a value type such as int an absent key
        /// and a stored 0 read the same.
        /// </summary>
        private static T Read<T>(string json)
        {
            return string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<T>(json, Helper.GetJsonSettings());
        }

        private static DistributedCacheEntryOptions Options(TimeSpan? expiry)
        {
            // The expiry is absolute, not sliding, so reading an entry does not extend it; for
            // example, Set("k", v) with no expiry lasts 24 hours.
            return new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = expiry ?? TimeSpan.FromDays(1) };
        }
    }
}
