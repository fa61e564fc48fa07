/*
 * Finds the server instances under the configured server base path. It scans each folder in the
 * Instances subfolder for a CustomSettings.config file and builds a ServerInstance from each file
 * it finds. The results go into a time-limited cache. GetServerInstances returns that cache while
 * it is non-empty and newer than the configured retention period, and otherwise rebuilds it in
 * place.
 */
using Microsoft.Extensions.Logging;
using Talrenix.NSMonitorService.Configuration;

namespace Talrenix.NSMonitorService.ServiceTier
{
    public class ApplicationServer
    {
        /// <summary>
        /// Appended directly to ServerBasePath; for example, "D:\Srv" gives "D:\Srv\Instances\".
        /// </summary>
        const string InstancesRelativePath = "\\Instances\\";

        private ILogger _logger;

        private List<ServerInstance> _cachedServerInstances = [];
        /// <summary>
        /// MinValue makes the first call rebuild the list.
        /// </summary>
        private DateTime _lastServiceListUpdate = DateTime.MinValue;

        /// <summary>
        /// Init an ApplicationServer object, only need the logger
        /// </summary>
        public ApplicationServer(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns a list of server instances that are configured on the application server
        /// </summary>
        public List<ServerInstance> GetServerInstances()
        {
            AppConfiguration appConfig = AppConfiguration.GetAppConfiguration();

            // For example, if the retention call returns 24, a list loaded at 08:00 is reused
            // until 08:00 the next day. An empty list never counts as cached, so each call rescans
            // until an instance is found.
            if (_cachedServerInstances?.Count > 0 && (_lastServiceListUpdate.AddHours(appConfig.GetRetentionDaysInHours(appConfig.CachedServicesRetentionDays)) > DateTime.Now))
            {
                // Return cached services
                return _cachedServerInstances;
            }

            if (_cachedServerInstances != null)
            {
                // The same list object is returned on every call and cleared in place here, so a
                // caller holding an earlier result sees it emptied and refilled.
                _cachedServerInstances.Clear();
            }
            else
            {
                _cachedServerInstances = [];
            }

            if (Directory.Exists(AppConfiguration.GetAppConfiguration().ServerBasePath))
            {
                _logger.LogDebug("Instance folder: " + AppConfiguration.GetAppConfiguration().ServerBasePath + InstancesRelativePath);
                foreach (var directory in Directory.GetDirectories(AppConfiguration.GetAppConfiguration().ServerBasePath + InstancesRelativePath))
                {
                    _logger.LogDebug("Looking for serverinstance config in: " + directory);
                    string configFilePath = Path.Combine(directory, "CustomSettings.config");
                    if (System.IO.File.Exists(configFilePath))
                    {
                        // A ServerInstance whose config fails to parse is still added and counted.
                        // It stays uninitialized and its methods return empty or failure values.
                        var serverInstance = new ServerInstance(configFilePath, _logger);
                        _cachedServerInstances.Add(serverInstance);
                        _logger.LogTrace("Server instance added: " + serverInstance.Name);
                    }
                    else
                    {
                        _logger.LogWarning("Configuration file not found in serverinstance folder " + directory + ": " + configFilePath);
                    }
                }
            }
            else
            {
                _logger.LogError("Server base path not found: " + AppConfiguration.GetAppConfiguration().ServerBasePath);
            }

            // The timestamp is set even when nothing was found. The count check above still forces
            // a rescan in that case.
            _lastServiceListUpdate = DateTime.Now;

            if (_cachedServerInstances.Count == 0)
            {
                _logger.LogError("No server instances found.");
            }
            else
            {
                _logger.LogInformation($"Loaded {_cachedServerInstances.Count} server instances to the cache");
            }

            return _cachedServerInstances;
        }
    }
}
