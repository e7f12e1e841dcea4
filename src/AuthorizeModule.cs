/*
 * Grants MVC requests access by module membership read from the user's claims. Unauthenticated
 * users get a 401 Error result, and a user whose userrole claim parses to administrator passes
 * without any module check. Other users pass only when their comma-separated usermodules claim
 * names at least one of the modules given to the attribute. In every other case a 401 result is
 * set, which stops the action from running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.Web.API
{
    public class AuthorizeModule : AuthorizeAttribute, IAuthorizationFilter
    {
        readonly List<Module> moduleList;

        /// <summary>
        /// A null params array or no arguments leaves the list empty, and an empty list lets only
        /// administrators through.
        /// </summary>
        public AuthorizeModule(params Module[] modules)
        {
            moduleList = new List<Module>();

            if (modules != null)
            {
                moduleList.AddRange(modules);
            }
        }

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            if (!context.HttpContext.User.Identity.IsAuthenticated)
            {
                context.Result = GetUnauthorizedResult();
                return;
            }
            else
            {
                // Enum.Parse is called with ignoreCase true, so a claim value that differs from
                // the enum name only in case still matches.
                var userRole = Enum.Parse<UserRole>(context.HttpContext.User.Claims.Where(f => f.Type == "userrole").FirstOrDefault().Value, true);

                if (userRole == UserRole.administrator) { return; }

                if (moduleList != null && moduleList.Count > 0 && context.HttpContext.User.Claims != null)
                {
                    var userModule = context.HttpContext.User.Claims.Where(f => f.Type == "usermodules").FirstOrDefault().Value;

                    if (!string.IsNullOrEmpty(userModule))
                    {
                        // Each comma-separated entry is parsed without regard to case; a claim
                        // naming two modules yields a two-item list, and one match against the
                        // attribute's list is enough to return without a result.
                        var usermodules = userModule.Split(',').Select(s => Enum.Parse<Module>(s, true)).ToList();

                        foreach (var module in moduleList)
                        {
                            if (usermodules.Exists(f => f == module))
                            {
                                return;
                            }
                        }
                    }
                }

                context.Result = GetUnauthorizedResult();
                return;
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
