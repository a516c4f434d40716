/*
 * Starts the web host with NLog as the logging provider, Trace as the minimum level and Startup
 * for configuration.
 */
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Web;

namespace SelroTia
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // The switch is set before the host is built, so it is in place before any Npgsql code
            // runs.
            System.AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            BuildWebHost(args).Run();
        }

        public static IWebHost BuildWebHost(string[] args) =>
            WebHost.CreateDefaultBuilder(args).ConfigureLogging(builder => { builder.SetMinimumLevel(LogLevel.Trace); })
                .UseNLog().UseStartup<Startup>().Build();
    }
}
