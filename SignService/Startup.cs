/*
 * Builds the web host. It reads a ConfigOptions from XML in the appConfig configuration value and
 * registers it as one singleton shared by the controller and the mail Worker. It then sets up JWT
 * bearer validation against the AuthOptions key and binds Kestrel to the configured port, with or
 * without HTTPS. Configure wires routing, authentication and authorization in that order, which
 * the Authorize attribute on RequestController relies on.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.IdentityModel.Tokens;
using System.Net;
using System.Security.Authentication;
using System.Security.Claims;
using System.Xml;
using System.Xml.Serialization;
using SignService.Model;

namespace SignService
{
    public class Startup
    {
        public readonly ConfigOptions AppConfiguration;

        public Startup(IConfiguration conf)
        {
            XmlSerializer ser = new XmlSerializer(typeof(ConfigOptions));
            // DTD processing is prohibited for the incoming XML. When appConfig is missing, a
            // default ConfigOptions is used, so Port is 0 and HTTPS and mail are off.
            XmlReader? reader = conf["appConfig"] is string appConfig ? new XmlTextReader(new StringReader(appConfig)) { DtdProcessing = DtdProcessing.Prohibit } : null;
            if (reader != null)
            {
                AppConfiguration = (ConfigOptions)ser.Deserialize(reader);
            }
            else
            {
                AppConfiguration = new ConfigOptions();
            }
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddHostedService<Worker>();
            services.AddControllers();
            // Registering this instance means the controller and the Worker share one object.
            services.AddSingleton<ConfigOptions>(AppConfiguration);
            services.AddAuthorization(options =>
            {
                options.AddPolicy("Bearer", policy =>
                {
                    policy.AddAuthenticationSchemes("Bearer");
                    policy.RequireClaim(ClaimTypes.Name);
                });
            });

            services.AddAuthentication("Bearer")
            .AddJwtBearer(options =>
            {
                // Issuer and audience are not checked because GetToken sets neither; the 60-second
                // expiry is enforced through ValidateLifetime.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidateActor = true,
                    ValidateLifetime = true,
                    IssuerSigningKey = SignedWorker.AuthOptions.AuthKey

                };
            });

            services.Configure<KestrelServerOptions>(options =>
            {
                // Both branches listen on all interfaces over HTTP/1.1 only. The HTTPS branch
                // loads the certificate file from the working directory and allows TLS 1.2 only.
                if (AppConfiguration.UseHTTPS)
                {
                    options.Listen(IPAddress.Any, AppConfiguration.Port, ipOptions => //IPAddress.Any
                    {
                        ipOptions.Protocols = HttpProtocols.Http1;
                        ipOptions.UseHttps("All_In.pfx", "<pfx-password>", httpsOpt => { httpsOpt.SslProtocols = SslProtocols.Tls12; });
                    });
                }
                else
                {
                    options.Listen(IPAddress.Any, AppConfiguration.Port, ipOptions => //IPAddress.Any
                    {
                        ipOptions.Protocols = HttpProtocols.Http1;
                    });
                }
                // With no limit, a message body of any size is accepted and buffered whole by the
                // controller.
                options.Limits.MaxRequestBodySize = null; // если не указать, то по умолчанию: 30MB
            });
        }

        public void Configure(IApplicationBuilder app)
        {
            app.UseRouting();

            // Authentication must run after routing and before authorization, or authorized
            // endpoints would see no user.
            app.UseAuthentication();
            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });

        }
    }
}
