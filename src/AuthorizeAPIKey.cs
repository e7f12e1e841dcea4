/*
 * Rejects MVC requests whose api-key header does not match a configured key by setting a 401
 * result with an Error body; when the header matches, no result is set and the request continues.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.Web.API
{
    public class AuthorizeApiKey : AuthorizeAttribute, IAuthorizationFilter
    {
        readonly string ApiKey;

        public AuthorizeApiKey()
        {
            ApiKey = "<api-key>";
        }

        /// <summary>
        /// Lets a use of the attribute supply its own key instead of the built-in one.
        /// </summary>
        public AuthorizeApiKey(string apiKey)
        {
            ApiKey = apiKey;
        }

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            var requestKey = (string)context.HttpContext.Request.Headers["api-key"];

            // Both sides are lowercased, so the comparison ignores case; a missing or empty header
            // fails before ToLower is reached.
            if (string.IsNullOrEmpty(requestKey) || ApiKey.ToLower() != requestKey.ToLower())
            {
                context.Result = GetUnauthorizedResult();
            }
        }

        private ObjectResult GetUnauthorizedResult()
        {
            var errorResult = new Error();

            errorResult.message = "Unauthorized Access";
            errorResult.code = (int)System.Net.HttpStatusCode.Unauthorized;

            return new ObjectResult(errorResult)
            {
                StatusCode = errorResult.code
            };
        }
    }
}
