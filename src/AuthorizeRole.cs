/*
 * Restricts MVC actions to users whose userrole claim matches one of the roles given to the
 * attribute, and accepts administrator for any list. Unauthenticated users and users with
 * non-matching roles get a 401 result with an Error body, and setting that result stops the action
 * from running.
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
    public class AuthorizeRole : AuthorizeAttribute, IAuthorizationFilter
    {
        readonly List<UserRole> roleList;

        /// <summary>
        /// With no roles given, the attribute defaults to staff, so the list is never empty after
        /// construction.
        /// </summary>
        public AuthorizeRole(params UserRole[] roles)
        {
            roleList = new List<UserRole>();

            if (roles != null && roles.Length > 0)
            {
                roleList.AddRange(roles);
            }
            else
            {
                roleList.Add(UserRole.staff);
            }
        }

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            if (!context.HttpContext.User.Identity.IsAuthenticated)
            {
                context.Result = GetUnauthorizedResult();
                return;
            }

            if (roleList != null && roleList.Count > 0 && context.HttpContext.User.Claims != null)
            {
                var userRole = Enum.Parse<UserRole>(context.HttpContext.User.Claims.Where(f => f.Type == "userrole").FirstOrDefault().Value, true);

                foreach (var role in roleList)
                {
                    // An administrator passes on the first iteration; any other user passes only
                    // when the parsed role equals an entry, so a staff user is let through only if
                    // staff is in the list.
                    if (userRole == UserRole.administrator || userRole == role)
                    {
                        return;
                    }
                }
            }

            context.Result = GetUnauthorizedResult();
            return;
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
