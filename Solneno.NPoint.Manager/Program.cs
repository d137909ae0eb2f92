/*
 * Starts the process as a Windows service named NPointManager whose only hosted service is
 * NPointManagerService; log locations are initialized before log4net reads its XML configuration,
 * and Run blocks until the host stops.
 */
using log4net.Config;
using Microsoft.AspNetCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Solneno.NPoint.Configuration;

namespace Solneno.NPoint.Manager
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            NPointPaths.InitializeLogging();
            XmlConfigurator.Configure();
            Host.CreateDefaultBuilder(args)
                .UseWindowsService(options =>
                {
                    options.ServiceName = "NPointManager";
                })
                .ConfigureServices(services =>
                {
                    services.AddHostedService<NPointManagerService>();
                })
                .Build()
                .Run();
        }
    }
}
