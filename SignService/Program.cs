/*
 * Starts the signing service. Run outside the Windows service host, it only shows the Config
 * dialog and exits. Run as a service, it builds a generic host with NLog, the Windows service
 * lifetime and a Kestrel web host set up by Startup, and adds the text of config.sc, passed
 * through Utils.FromAes256, to the configuration under the key appConfig.
 */
using Microsoft.AspNetCore.Server.Kestrel.Core;
using NLog;
using Microsoft.Extensions.Hosting.WindowsServices;
using NLog.Web;
using System.ServiceProcess;
using SignService.Model;
using System.Collections.Generic;
using SignService.Properties;

namespace SignService
{
    public class Program
    {
        public static Logger Logger = LogManager.Setup().LoadConfigurationFromAppSettings().GetCurrentClassLogger();
        /// <summary>
        /// The dialog shown when the program runs outside a service needs the STA thread model.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            if (!WindowsServiceHelpers.IsWindowsService())
            {
                Config c = new Config();
                c.ShowDialog();
                return;
            }

            CreateHostBuilder().Build().Run();
        }

        public static IHostBuilder CreateHostBuilder() =>
            Host.CreateDefaultBuilder().UseNLog().UseWindowsService()
                .ConfigureAppConfiguration((context, configuration) =>
                {
                    string configPath = Path.Combine(context.HostingEnvironment.ContentRootPath, "config.sc");
                    // config.sc is read from the content root while the host is built, so a
                    // missing or unreadable file throws there and the service does not start.
                    configuration.AddInMemoryCollection(new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("appConfig", Utils.FromAes256(File.ReadAllBytes(configPath))) });
                })
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseKestrel();
                    webBuilder.UseStartup<Startup>();
                });
    }
}
