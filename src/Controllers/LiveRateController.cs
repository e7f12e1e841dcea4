/*
 * Returns a cached list of forex rates for a given key to API-key callers, outside user
 * authentication and hidden from the API explorer. The cached value is a JSON string that is
 * deserialized with the shared settings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using LanneDor.MELTANIA.Common;

namespace LanneDor.MELTANIA.Web.API.Controllers
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [AllowAnonymous]
    [AuthorizeApiKey]
    [ApiController]
    public class LiveRateController : ControllerBase
    {
        private readonly CacheHelper cacheHelper;
        public LiveRateController(IDistributedCache cache)
        {
            cacheHelper = new(cache);
        }
        [Route("api/liverate/getliverates/{key}")]
        [HttpGet]
        public async Task<ActionResult> GetLiveRates(string key)
        {
            List<ForexRate> response = new();
            var value = await cacheHelper.GetAsync<string>(key).ConfigureAwait(false);
            // A missing or empty cache entry leaves the empty list in place, so callers get []
            // rather than an error.
            if (!String.IsNullOrEmpty(value))
            {
                response = JsonConvert.DeserializeObject<List<ForexRate>>(value, Helper.GetJsonSettings());
            }
            return Ok(response);
        }
    }
}
