/*
 * Builds and runs the web host with Startup, Kestrel and Serilog. Kestrel limits are raised and
 * the Server header is dropped. When the HostingOption section sets IsService, explicit endpoints
 * on all interfaces are bound from its ports and certificate settings; otherwise Kestrel's default
 * endpoint configuration applies. Serilog takes its whole setup from the application
 * configuration.
 */
using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.Web.API
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder

                        .UseStartup<Startup>()

                        .UseKestrel((context, options) =>
                        {
                            options.AddServerHeader = false;
                            // Null removes the limit on concurrent connections and on response
                            // buffering, and the request buffer is capped only at int.MaxValue
                            // bytes.
                            options.Limits.MaxConcurrentConnections = null;
                            options.Limits.MaxResponseBufferSize = null;
                            options.Limits.MaxRequestBufferSize = int.MaxValue;

                            var hostingOption = context.Configuration.GetSection("HostingOption").Get<HostingOption>();

                            if (hostingOption.IsService)
                            {
                                options.Listen(IPAddress.Any, hostingOption.HttpPort);

                                // HTTPS is bound on a second port only when UseSsl is set,
                                // alongside the plain HTTP port.
                                if (hostingOption.UseSsl)
                                {
                                    options.Listen(IPAddress.Any, hostingOption.HttpsPort, listenOptions =>
                                    {
                                        // The certificate file is opened with the password when
                                        // one is configured, and without one otherwise.
                                        if (!string.IsNullOrEmpty(hostingOption.CertificatePassword))
                                        {
                                            listenOptions.UseHttps(hostingOption.PathToCertificate, hostingOption.CertificatePassword);
                                        }
                                        else
                                        {
                                            listenOptions.UseHttps(hostingOption.PathToCertificate);
                                        }
                                    });
                                }
                            }
                        });
                })
                .UseSerilog((hostingContext, loggerConfig)
                => loggerConfig.ReadFrom.Configuration(hostingContext.Configuration));
    }
}
