/*
 * Turns exceptions thrown by MVC actions into an Error result. ExceptionEx counts as an expected
 * error: its message is shown, it is logged at information level, and its StatusCode is used, with
 * 400 as the default when unset. Any other exception is logged as an error and returns 500, with a
 * generic message outside Development. The stack trace is included only in Development.
 */
using System;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.ViewModels;
using LanneDor.MELTANIA.BusinessObjects;
using System.Net;

namespace LanneDor.MELTANIA.Web.API
{
    public class ExceptionFilter : IExceptionFilter
    {
        readonly IWebHostEnvironment env;
        readonly ILogger<ExceptionFilter> logger;

        public ExceptionFilter(IWebHostEnvironment iEnv, ILogger<ExceptionFilter> iLogger)
        {
            env = iEnv;
            logger = iLogger;
        }

        public void OnException(ExceptionContext context)
        {
            var errorResult = new Error();
            errorResult.message = context.Exception is ExceptionEx || env.IsDevelopment() ? context.Exception.Message : "An unexpected error occurred.";
            // Both branches below overwrite this code.
            errorResult.code = (int)HttpStatusCode.BadRequest;

            if (context.Exception is ExceptionEx)
            {
                logger.LogInformation(context.Exception.Message);
                var exceptionEx = (ExceptionEx)context.Exception;

                // A zero StatusCode means none was set, and the default is written back onto the
                // exception itself.
                if (exceptionEx.StatusCode == 0) { exceptionEx.StatusCode = HttpStatusCode.BadRequest; }

                errorResult.code = (int)exceptionEx.StatusCode;
            }
            else
            {
                logger.LogError(context.Exception, context.Exception.Message);
                errorResult.code = (int)HttpStatusCode.InternalServerError;
            }

            if (env.IsDevelopment())
            {
                errorResult.detail = context.Exception.StackTrace;
            }
            else
            {
                errorResult.detail = "Please contact administrator";
            }

            context.Result = new ObjectResult(errorResult)
            {
                StatusCode = errorResult.code
            };
        }
    }
}
