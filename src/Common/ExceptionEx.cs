using System;
using System.Net;

namespace LanneDor.MELTANIA.Common
{
    /// <summary>A business rule that refuses, with the status code the client gets.</summary>
    public class ExceptionEx : Exception
    {
        public HttpStatusCode StatusCode { get; set; }

        public ExceptionEx(string message, HttpStatusCode statusCode = HttpStatusCode.BadRequest) : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
