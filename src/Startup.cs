/*
 * Sets up the API's services and request pipeline. ConfigureServices binds the AppSetting section
 * once and uses it both as a singleton and for the JWT signing key, then wires a Redis distributed
 * cache, a Sqlite MeltaniaContext, bearer authentication, controllers with a global exception
 * filter and Newtonsoft JSON, and the business object classes. Configure seeds the database in a
 * temporary scope before requests are served, branches /download off ahead of routing, and then
 * applies authentication and authorization before the controller endpoints.
 */
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using LanneDor.MELTANIA.BusinessObjects;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.DataAccessObjects;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.Web.API
{
    public class Startup
    {
        public IConfiguration Configuration { get; }

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            var appSetting = Configuration.GetSection("AppSetting").Get<AppSetting>();
            services.AddSingleton(appSetting);
            services.AddHttpContextAccessor();
            services.AddStackExchangeRedisCache(options => options.Configuration = Configuration.GetConnectionString("Redis"));
            services.AddDbContext<MeltaniaContext>(options => options.UseSqlite(Configuration.GetConnectionString("Sqlite")));

            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
            {
                // Keeps claim types exactly as written in the token, such as "sub", instead of
                // mapping them to the framework's long claim type URIs.
                options.MapInboundClaims = false;
                // The token's signature is checked against the key built from the UTF-8 bytes of
                // JwtKey; issuer and audience are not checked.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(appSetting.JwtKey))
                };
                // A call without a valid token gets the same Error body that AuthorizeRole gives.
                options.Events = new JwtBearerEvents
                {
                    OnChallenge = context =>
                    {
                        // HandleResponse suppresses the handler's default 401 challenge, so the
                        // JSON written below is the whole response.
                        context.HandleResponse();
                        context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                        context.Response.ContentType = "application/json";
                        // The body carries code 401 with the message; detail is left unset.
                        return context.Response.WriteAsync(JsonConvert.SerializeObject(new Error { message = "Unauthorized Access", code = context.Response.StatusCode }));
                    }
                };
            });

            // ExceptionFilter is added globally, so it applies to every controller action.
            services.AddControllers(options => options.Filters.Add<ExceptionFilter>())
                .AddNewtonsoftJson(options =>
                {
                    // Only the contract resolver and loop handling are taken from Helper's
                    // settings; every other serializer setting keeps the MVC default.
                    var settings = Helper.GetJsonSettings();
                    options.SerializerSettings.ContractResolver = settings.ContractResolver;
                    options.SerializerSettings.ReferenceLoopHandling = settings.ReferenceLoopHandling;
                });

            // Each business object is registered against its interfaces.
            foreach (var type in typeof(AccountBO).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && t.Namespace == typeof(AccountBO).Namespace))
            {
                // A class is picked when it is a concrete class in AccountBO's namespace, and it
                // is registered under each of its interfaces that live in IAccount's namespace.
                foreach (var contract in type.GetInterfaces().Where(i => i.Namespace == typeof(IAccount).Namespace))
                {
                    // Each interface is a separate scoped registration, so a class behind two
                    // interfaces yields two instances when both are resolved in the same request
                    // scope.
                    services.AddScoped(contract, type);
                }
            }
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // MeltaniaContext is registered as scoped, so it has to be resolved from a scope;
            // disposing the scope disposes the context once seeding finishes.
            using (var scope = app.ApplicationServices.CreateScope())
            {
                Seed.Run(scope.ServiceProvider.GetRequiredService<MeltaniaContext>(), Configuration.GetSection("SuperAdmin").Get<SuperAdminSetting>());
            }

            // Requests whose path starts with /download take this branch and never reach the
            // routing, authentication or authorization middleware below.
            app.Map("/download", download => download.UseDownload());
            app.UseRouting();
            // Authentication sits after routing and before authorization so that endpoint
            // authorization sees the user the token established.
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }
    }
}
