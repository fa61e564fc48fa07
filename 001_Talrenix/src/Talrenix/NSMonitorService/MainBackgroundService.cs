/*
 * A hosted loop that on each pulse runs every registered monitor service in turn and then waits
 * the configured interval. Monitors run one after another in the order the container supplies
 * them. An exception in one monitor is logged and the rest still run. Cancelling the stopping
 * token ends the wait with a cancellation exception, which leaves ExecuteAsync.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NSMonitorService.MonitorServices;
using Talrenix.NSMonitorService.Configuration;

namespace Talrenix.NSMonitorService
{
    public class MainBackgroundService : BackgroundService
    {
        private readonly ILogger<MainBackgroundService> _logger;
        private readonly IEnumerable<IMonitorService> _monitorServices;
        /// <summary>
        /// Read once when the service is constructed; for example, a PulseIntervalMinutes of 15
        /// gives a 15-minute wait.
        /// </summary>
        private readonly TimeSpan _pulseInterval = TimeSpan.FromMinutes(AppConfiguration.GetAppConfiguration().PulseIntervalMinutes);

        public MainBackgroundService(
            ILogger<MainBackgroundService> logger,
            IEnumerable<IMonitorService> monitorServices)
        {
            _logger = logger;
            _monitorServices = monitorServices;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogInformation("Service pulsing at: {time}", DateTimeOffset.Now);

                foreach (var monitorService in _monitorServices)
                {
                    try
                    {
                        // Each monitor is awaited before the next one starts, and the delay starts
                        // only after all have finished. With a 5-minute run and a 15-minute
                        // interval, pulses start 20 minutes apart.
                        await monitorService.InvokeMonitorServiceAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in " + monitorService.GetType().Name);
                    }
                }

                _logger.LogInformation($"Next pulse in {_pulseInterval.TotalMinutes} minutes");

                await Task.Delay(_pulseInterval, stoppingToken);
            }
        }
    }
}
