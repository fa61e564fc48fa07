/*
 * Entry point: gets the host builder from AppConfiguration, then builds the host and runs it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Talrenix.NSMonitorService;
using Talrenix.NSMonitorService.Configuration;

namespace Talrenix.NSMonitorService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = AppConfiguration.GetAppConfiguration();
            builder.Build().Run();
        }
    }
}
