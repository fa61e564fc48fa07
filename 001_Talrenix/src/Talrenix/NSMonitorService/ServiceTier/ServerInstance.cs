/*
 * Represents one installed server instance, loaded from its CustomSettings.config. It reports the
 * instance's tenants and their companies and the state of its Windows service, and runs codeunits
 * on it. The constructor reads key/value settings. Only when every required key is present and
 * parses does it mark the object initialized and create the PowerShell handler the other methods
 * use. Each public method checks that flag first. Tenants come from PowerShell cmdlets when the
 * admin tool is enabled; otherwise multitenant instances read them from SQL and single-tenant ones
 * get one default tenant. The tenant list is cached per instance for the configured retention
 * period.
 */
using Microsoft.Extensions.Logging;
using NSMonitorService.SQL;
using Talrenix.NSMonitorService.Configuration;
using Talrenix.NSMonitorService.PS;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.ServiceProcess;
using System.Xml.Linq;

namespace Talrenix.NSMonitorService.ServiceTier
{
    public class ServerInstance
    {
        // Prefix for service name in Windows, a ServerInstance is "MicrosoftDynamicsNavServer$" + ServerInstance.Name
        // E.g. "MicrosoftDynamicsNavServer$DYNAMICS100"
        public const string PrefixServiceName = "MicrosoftDynamicsNavServer$";

        // The physical files location on which all server instances resides on.
        public const string ProgramDataServerInstancesPath = "C:\\ProgramData\\Microsoft\\Microsoft Dynamics NAV\\110\\Server\\MicrosoftDynamicsNavServer$";

        /// <summary>
        /// Set only after every setting has parsed; _psHandler is created only when this is true.
        /// </summary>
        private bool _initialized;
        private List<Tenant> _cachedTenantList = [];
        private DateTime _lastTenantListUpdate = DateTime.MinValue;
        private ILogger _logger;
        private PowerShellHandler _psHandler;

        public string DatabaseServer { get; set; }
        public string DatabaseInstance { get; set; }
        public string DatabaseName { get; set; }
        public bool EnableTaskScheduler { get; set; }
        public bool Multitenant { get; set; }
        /// <summary>
        /// The placeholder stays when parsing fails before the ServerInstance key is read, and it
        /// then appears in log messages and in the service name.
        /// </summary>
        public string Name { get; set; } = "NOT INITIALIZED";

        /// <summary>
        /// Create a new instance from existing configuration file
        /// </summary>
        public ServerInstance(string configFilePath, ILogger logger)
        {
            _logger = logger;

            // Init server instance config from file
            try
            {
                var xdoc = XDocument.Load(configFilePath);
                // Every add element becomes one entry. A repeated key, or an element with no key
                // attribute, throws and leaves the instance uninitialized.
                var settings = xdoc.Descendants("add")
                    .ToDictionary(x => (string)x.Attribute("key"), x => (string)x.Attribute("value"));

                // A missing key throws KeyNotFoundException, which goes to the catch below.
                // Properties assigned before the failure keep their values.
                DatabaseServer = settings["DatabaseServer"];
                DatabaseInstance = settings["DatabaseInstance"];
                DatabaseName = settings["DatabaseName"];
                Name = settings["ServerInstance"];
                // bool.Parse accepts only true or false, in any letter case and with surrounding
                // spaces; a value such as "yes" throws and leaves the instance uninitialized.
                EnableTaskScheduler = bool.Parse(settings["EnableTaskScheduler"]);
                Multitenant = bool.Parse(settings["Multitenant"]);
                _initialized = true;
            }
            catch (Exception ex)
            {
                logger.LogCritical(ex, "Error parsing configuration file: " + configFilePath + ".");
            }

            if (_initialized)
            {
                _psHandler = new PowerShellHandler(Name, AppConfiguration.GetAppConfiguration().ServerBasePath, false, logger);
            }
        }

        public bool InvokeCodeunit(string tenant, string company, int codeunitId, string method = "", string arg = "", string lang = "")
        {
            if (!_initialized)
            {
                _logger.LogError("Server instance not initialized.");
                return false;
            }

            var appConfig = AppConfiguration.GetAppConfiguration();

            // Codeunits run only through the admin-tool cmdlet; with UseNavAdminTool off, the
            // method returns false without doing anything.
            if (appConfig.UseNavAdminTool)
            {
                var psCommand = new PSCommandHandler("Invoke-NavCodeunit")
                    .AddParameter("ServerInstance", Name)
                    .AddParameter("Tenant", tenant)
                    .AddParameter("CompanyName", company)
                    .AddParameter("CodeunitId", codeunitId)
                    .AddParameter("MethodName", method)
                    .AddParameter("Argument", arg)
                    .AddParameter("Language", lang);

                // Success depends on the handler's result. Its last message output is logged for
                // tracing.
                if (_psHandler.ExecutePowerShellCommand(psCommand))
                {
                    _logger.LogDebug("Invoke-NAVCodeunit, last message output: " +_psHandler.LastCodeunitMessageOutput);
                    return true;
                }
                else
                {
                    _logger.LogError($"Failed to invoke codeunit {codeunitId} for tenant {tenant} and company {company}. PowerShell error: {_psHandler.LastError}");
                }
            }

            return false;
        }

        public List<Tenant> GetTenants()
        {
            if (!_initialized)
            {
                _logger.LogError("Server instance not initialized.");
                return [];

            }

            var appConfig = AppConfiguration.GetAppConfiguration();

            // Same caching rule as the server list: an empty list is always refetched, and a
            // non-empty one is reused until the last update plus the retention hours has passed.
            if (_cachedTenantList?.Count > 0 && (_lastTenantListUpdate.AddHours(appConfig.GetRetentionDaysInHours(appConfig.CachedTenantRetentionDays)) > DateTime.Now))
            {
                // Return cached tenants
                return _cachedTenantList;
            }

            var psCommand = new PSCommandHandler("Get-NavTenant")
                        .AddParameter("ServerInstance", Name);

            // Get tenantlist for serverinstance
            if (_cachedTenantList != null)
            {
                // Cleared in place, so a list returned earlier to a caller is emptied here too.
                _cachedTenantList.Clear();
            }
            else
            {
                _cachedTenantList = [];
            }

            try
            {
                Collection<PSObject> results = new Collection<PSObject>();

                if (appConfig.UseNavAdminTool)
                {
                    if (_psHandler.ExecutePowerShellCommand(psCommand))
                    {
                        results = _psHandler.LastResults;
                    }
                    else
                    {
                        _logger.LogError("Failed to get tenant list for server instance " + Name + ". PowerShell error: " + _psHandler.LastError);
                        // Returns the cleared list without setting the timestamp, so the next call
                        // tries again.
                        return _cachedTenantList;
                    }

                    foreach (var result in results)
                    {
                        // The ?. chain turns a missing member or a null value into null. Missing
                        // boolean members default to false, but any text other than true or false
                        // makes bool.Parse throw into the outer catch.
                        var tenant = new Tenant
                        {
                            ServerInstance = result.Members["ServerInstance"]?.Value?.ToString(),
                            DatabaseName = result.Members["DatabaseName"]?.Value?.ToString(),
                            DatabaseServer = result.Members["DatabaseServer"]?.Value?.ToString(),
                            DatabaseUserName = result.Members["DatabaseUserName"]?.Value?.ToString(),
                            State = result.Members["State"]?.Value?.ToString(),
                            DetailedState = result.Members["DetailedState"]?.Value?.ToString(),
                            DeletionState = result.Members["DeletionState"]?.Value?.ToString(),
                            IsInExclusiveAccessMode = bool.Parse(result.Members["IsInExclusiveAccessMode"]?.Value?.ToString() ?? "false"),
                            TenantDataVersion = result.Members["TenantDataVersion"]?.Value?.ToString(),
                            Id = result.Members["Id"]?.Value?.ToString(),
                            AlternateId = result.Members["AlternateId"]?.Value?.ToString(),
                            AllowAppDatabaseWrite = bool.Parse(result.Members["AllowAppDatabaseWrite"]?.Value?.ToString() ?? "false"),
                            NasServicesEnabled = bool.Parse(result.Members["NasServicesEnabled"]?.Value?.ToString() ?? "false"),
                            RunNasWithAdminRights = bool.Parse(result.Members["RunNasWithAdminRights"]?.Value?.ToString() ?? "false"),
                            EncryptionProvider = result.Members["EncryptionProvider"]?.Value?.ToString(),
                            AzureKeyVaultSettings = result.Members["AzureKeyVaultSettings"]?.Value?.ToString(),
                            DefaultCompany = result.Members["DefaultCompany"]?.Value?.ToString(),
                            DefaultTimeZone = result.Members["DefaultTimeZone"]?.Value?.ToString(),
                            ExchangeAuthenticationMetadataLocation = result.Members["ExchangeAuthenticationMetadataLocation"]?.Value?.ToString(),
                            AadTenantId = result.Members["AadTenantId"]?.Value?.ToString(),
                            DisplayName = result.Members["DisplayName"]?.Value?.ToString(),
                            UrlName = result.Members["UrlName"]?.Value?.ToString(),
                            EnvironmentType = result.Members["EnvironmentType"]?.Value?.ToString(),

                            Companies = []
                        };

                        // Companies are added to the tenant's list before the tenant is cached.
                        // The list is a shared reference, so the struct copy stored below holds
                        // the same companies.
                        GetCompaniesForTenant(ref tenant, true);

                        _cachedTenantList.Add(tenant);
                    }
                }
                else
                {
                    List<Tenant> tenantList;

                    if (Multitenant)
                    {
                        // Using SQL because of lack of permissions using Powershell fetch
                        var sqlHandler = new SQLHandler(_logger, DatabaseServer, DatabaseInstance, DatabaseName);
                        // SQLHandler.GetTenants throws on any failure, which goes to the catch
                        // below and yields an empty result.
                        tenantList = sqlHandler.GetTenants();
                    }
                    else
                    {
                        // A single-tenant instance gets one tenant with Id "default" and a
                        // combined server name; for example, "." with "MSSQLSERVER" gives
                        // "localhost". Companies is left null here.
                        var tenant = new Tenant
                        {
                            Id = "default",
                            DatabaseServer = SQLHandler.GetSqlServerWithInstance(DatabaseServer, DatabaseInstance),
                            DatabaseName = DatabaseName
                        };
                        tenantList = [tenant];
                    }

                    for (int i = 0; i < tenantList.Count; i++)
                    {
                        var tenant = tenantList[i];
                        // With the admin tool off, GetCompaniesForTenant adds nothing, so tenants
                        // from this branch keep only the Companies value they started with.
                        GetCompaniesForTenant(ref tenant, false);
                        _cachedTenantList.Add(tenant);
                    }

                }
                // The timestamp is updated only when the whole fetch succeeded.
                _lastTenantListUpdate = DateTime.Now;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get tenant list for server instance " + Name + ".");
                // Returns a new empty list. Entries already added to the cache and the old
                // timestamp remain.
                return [];
            }

            return _cachedTenantList;
        }

        /// <summary>
        /// Returns the status of the Windows service of the server instance
        /// </summary>
        /// <returns>The service status, Stopped if the instance is not initialized or the service cannot be queried</returns>
        public ServiceControllerStatus GetServiceStatus()
        {
            if (!_initialized)
            {
                return ServiceControllerStatus.Stopped;
            }

            try
            {
                // For example, a Name of "X" queries the service "MicrosoftDynamicsNavServer$X".
                // If the service does not exist, reading Status throws and the catch reports
                // Stopped.
                using var service = new ServiceController(PrefixServiceName + Name);

                return service.Status;
            }
            catch (Exception)
            {
                return ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>
        /// Appends company names from the company cmdlet to the tenant's Companies list. When
        /// useNavAdminTool is false, it leaves the tenant unchanged.
        /// </summary>
        private void GetCompaniesForTenant(ref Tenant tenant, bool useNavAdminTool)
        {
            // The scope adds the instance and tenant to every log entry written inside the block.
            using (_logger.BeginScope("ServerInstance: " + Name + ", Tenant: " + tenant.Id))
            {
                // Add companies
                if (useNavAdminTool)
                {
                    var psCommand = new PSCommandHandler("Get-NavCompany")
                            .AddParameter("ServerInstance", Name)
                            .AddParameter("Tenant", tenant.Id);

                    if (_psHandler.ExecutePowerShellCommand(psCommand))
                    {
                        foreach (var result in _psHandler.LastResults)
                        {
                            string name = result.Members["CompanyName"]?.Value?.ToString();

                            // Rows without a company name are skipped with a warning; the other
                            // rows are still added.
                            if (string.IsNullOrEmpty(name))
                            {
                                _logger.LogWarning("Failed to get company name for tenant " + tenant.Id + ". PowerShell error: " + _psHandler.LastError);
                                continue;
                            }

                            tenant.Companies.Add(name);
                        }
                    }
                    else
                    {
                        // On cmdlet failure the tenant keeps whatever companies it already had.
                        _logger.LogError("Failed to get company list for tenant " + tenant.Id + ". PowerShell error: " + _psHandler.LastError);
                    }
                }

            }
        }

    }
}
