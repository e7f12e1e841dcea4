/*
 * Serves stored encrypted files as downloads through ASP.NET Core middleware. Invoke needs a
 * fileid GUID in the query and a token form field, and it asks the API for that file's metadata
 * using the token as a bearer credential. It then streams either one file or every file in a chunk
 * folder, each decrypted with the key and IV from AppSetting. Failures become short text
 * responses: 400 for a malformed request, 404 for missing metadata or a missing path, and the
 * API's own status and message when the metadata call fails. Invoke never calls _next, so the
 * pipeline ends here.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using LanneDor.MELTANIA.BusinessObjects;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.ViewModels;
using HeaderNames = Microsoft.Net.Http.Headers.HeaderNames;

namespace LanneDor.MELTANIA.Web.API
{
    public class Download
    {
        private readonly RequestDelegate _next;
        /// <summary>
        /// 256 bits is a 32-byte Rijndael key size.
        /// </summary>
        private const int keySize = 256;

        public Download(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext httpContext, AppSetting appSetting)
        {
            // All three conditions must hold: the query value must parse as a Guid, and the token
            // is read from the form, so the request needs a form content type.
            if (Guid.TryParse((string)httpContext.Request.Query["fileid"], out var fileid)
                && httpContext.Request.HasFormContentType
                && !string.IsNullOrEmpty(httpContext.Request.Form["token"]))
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", httpContext.Request.Form["token"]);
                    // APIUrl is joined with a literal slash, so a value that ends in a slash
                    // produces a double slash in the path.
                    var requestUrl = string.Format("{0}/api/file/getfilebyid/{1}", appSetting.APIUrl, fileid);

                    using (var response = await httpClient.GetAsync(requestUrl))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var responseString = await response.Content.ReadAsStringAsync();
                            var fileInfo = JsonConvert.DeserializeObject<FileData>(responseString);

                            if (fileInfo != null)
                            {
                                var isDirectory = Directory.Exists(fileInfo.FilePath);

                                // Passes when the path is an existing directory or an existing
                                // file; isDirectory then picks which of the two to stream.
                                if (isDirectory && Directory.Exists(fileInfo.FilePath) || File.Exists(fileInfo.FilePath))
                                {
                                    var key = Convert.FromBase64String(appSetting.EncryptionKey.Key);
                                    var IV = Convert.FromBase64String(appSetting.EncryptionKey.IV);

                                    // clear output buffer content
                                    httpContext.Response.Clear();

                                    // add HTTP header that will be read by browser
                                    if (!string.IsNullOrEmpty(fileInfo.ContentType))
                                    {
                                        httpContext.Response.ContentType = fileInfo.ContentType;
                                    }
                                    else
                                    {
                                        httpContext.Response.ContentType = ContentTypeHelper.GetContentType(fileInfo.FileName);
                                    }

                                    httpContext.Response.Headers.Add(HeaderNames.ContentDisposition, "attachment; filename=\"" + fileInfo.FileName + "\"");
                                    // Content-Length comes from the stored FileSize, not from
                                    // counting bytes, so it must equal the total decrypted length
                                    // written below.
                                    httpContext.Response.Headers.Add(HeaderNames.ContentLength, fileInfo.FileSize.ToString());
                                    httpContext.Response.Headers.Add(HeaderNames.Connection, "Keep-Alive");

                                    if (isDirectory)
                                    {
                                        var folder = new DirectoryInfo(fileInfo.FilePath);
                                        // Chunks are streamed oldest creation time first, and each
                                        // is decrypted on its own with the same key and IV, so
                                        // each chunk must be a complete encrypted unit.
                                        var chunkFiles = folder.GetFiles().OrderBy(p => p.CreationTime).ToArray();

                                        if (chunkFiles != null && chunkFiles.Length > 0)
                                        {
                                            foreach (var chunkFile in chunkFiles)
                                            {
                                                await WriteOutputStream(httpContext, chunkFile.FullName, key, IV);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        await WriteOutputStream(httpContext, fileInfo.FilePath, key, IV);
                                    }
                                }
                                else
                                {
                                    httpContext.Response.StatusCode = StatusCodes.Status404NotFound;
                                    await httpContext.Response.WriteAsync("File not found");
                                }
                            }
                            else
                            {
                                httpContext.Response.StatusCode = StatusCodes.Status404NotFound;
                                await httpContext.Response.WriteAsync("File not found");
                            }
                        }
                        else
                        {
                            var responseString = await response.Content.ReadAsStringAsync();
                            // A JSON body from the API is read as an Error; a non-JSON body, or
                            // JSON that deserializes to null, falls back to the status code and
                            // reason phrase, so a 403 with an HTML body gives code 403 and message
                            // Forbidden.
                            var error = (response.Content.Headers.ContentType?.MediaType == "application/json" ? JsonConvert.DeserializeObject<Error>(responseString) : null)
                                ?? new Error { code = (int)response.StatusCode, message = response.ReasonPhrase };
                            httpContext.Response.StatusCode = error.code;
                            await httpContext.Response.WriteAsync(error.message);
                        }
                    }
                }
            }
            else
            {
                httpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
                await httpContext.Response.WriteAsync("Bad Request");
            }
        }

        /// <summary>
        /// Decrypts one file with Rijndael in its default mode and padding and copies the plaintext
        /// to the response body in blocks of up to 1 MiB (1048576 bytes), stopping when a read
        /// returns zero.
        /// </summary>
        private async  Task WriteOutputStream(HttpContext context, string filePath, byte[] key, byte[] IV)
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                using (var crypto = new RijndaelManaged() { KeySize = keySize })
                {
                    using (var decryptor = crypto.CreateDecryptor(key, IV))
                    {
                        using (var cs = new CryptoStream(fs, decryptor, CryptoStreamMode.Read))
                        {
                            var buffer = new byte[1048576];
                            while (true)
                            {
                                var readBytes = cs.Read(buffer, 0, buffer.Length);
                                if (readBytes == 0) { break; }
                                await context.Response.Body.WriteAsync(buffer, 0, readBytes);
                            }
                        }
                    }
                }
            }
        }
    }

    public static class DownloadExtensions
    {
        /// <summary>
        /// Adds Download to the pipeline, and requests it handles do not reach any middleware
        /// registered after it.
        /// </summary>
        public static IApplicationBuilder UseDownload(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<Download>();
        }
    }

}
