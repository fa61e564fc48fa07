using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;
using Microsoft.Extensions.Logging.EventLog;
using NSMonitorService.MonitorServices;
using Talrenix.FileLogging.LoggingProvider;
using Talrenix.NSMonitorService.MonitorServices;

namespace Talrenix.NSMonitorService.Configuration;

/// <summary>
/// Holds the service settings as one shared instance that the rest of the code reads.
/// </summary>
public class AppConfiguration
{
    // Only create one instance of the AppConfiguration class
    private static AppConfiguration? _instance;
    //The service name that InstallerActions gives the service
    private const string ServiceName = "NSMonitorService";
    private string _navServerFolderPath;
    private string _bcServerFolderPath;
    private IHostBuilder _applicationBuilder;
    //Config for log rolling interval
    public string LogRollingIntervalConfig { get; set; }
    //Path to log file folder
    public string AppLogPath { get; set; }
    //AppSettings
    public IConfiguration AppSettings { get; set; }
    // The base path of the server's version specific Service folder
    public string ServerBasePath { get; set; }
    // JQ Monitor Methods
    public string LogPulseSuccessMethod { get; set; }
    // JQ Monitor Methods
    public string LogPulseFailureMethod { get; set; }
    //JQ Monitor Methods
    public string RunUnderLanguageCode { get; set; }
    //Custom Configuration Settings
    public List<string> SpecificServerinstances { get; set; }
    //JQ Monitor Methods
    public List<string> MonitorMethodsSequentialExecute { get; set; }
    //Days to retain cached Tenant instances
    public double CachedTenantRetentionDays { get; set; }
    // Days to retain cached version of service configuration files
    public double CachedServicesRetentionDays { get; set; }
    //How often to perform run monitor methods
    public double PulseIntervalMinutes { get; set; }
    // JQ Monitor Methods
    public int MonitorCodeunitID { get; set; }

    //Power Shell execution policy, by default PowerShell uses latest version runing on machine.
    public int PowerShellVersionMajor { get; set; }
    public int PowerShellVersionMinor { get; set; }
    public bool SetExecutionPolicy { get; set; }
    public bool UseNavAdminTool { get; set; }

    //Load the settings and set up the host, only through GetAppConfiguration
    private AppConfiguration()
    {
        _navServerFolderPath = Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Microsoft Dynamics NAV");
        _bcServerFolderPath = Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Microsoft Dynamics 365 Business Central");

        //Defaults for the settings that appsettings.json leaves out
        AppLogPath = Path.Combine(AppContext.BaseDirectory, "Logs");
        LogRollingIntervalConfig = "day";
        SpecificServerinstances = [];
        MonitorMethodsSequentialExecute = [];

        //A Windows service starts in another working folder, so the settings are read beside the program
        AppSettings = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json")
            .Build();

        LoadAppSettings();
        LoadServerVersion();

        _applicationBuilder = Host.CreateDefaultBuilder()
            .UseWindowsService(options => options.ServiceName = ServiceName)
            .ConfigureLogging(logging =>
            {
                logging.AddConfiguration(AppSettings.GetSection("Logging"));
                logging.AddProvider(new FileLoggerProvider(AppLogPath, LogRollingIntervalConfig));
                logging.Services.Configure<EventLogSettings>(settings => settings.SourceName = ServiceName);
            })
            .ConfigureServices(services =>
            {
                services.AddHostedService<MainBackgroundService>();
                services.AddSingleton<IMonitorService, JobqueueMonitor>();
            });
    }

    //Get singleton instance of application configuration
    public static AppConfiguration GetAppConfiguration()
    {
        // This is not locked, so the first call should happen before other threads use it.
        if (_instance == null)
        {
            _instance = new AppConfiguration();
        }
        return _instance;
    }

    //Build the application
    public IHost Build()
    {
        // Depends on _applicationBuilder having been set on the shared instance before this is
        // called.
        return _instance._applicationBuilder.Build();
    }

    //Function to get the retention days in hours
    public double GetRetentionDaysInHours(double retentionDays)
    {
        // For example 1.5 days gives 36 hours.
        return retentionDays * 24;
    }

    #region Private Methods

    /// <summary>
    /// Each value falls back to the current property value when its key is missing, while a value
    /// that is present but not a number makes the parse throw.
    /// </summary>
    private void LoadAppSettings()
    {
        //The following settings cannot be changed without restarting the service

        // Get path to Log file from appsettings, but filepath will be overwritten in Deployed versions
        AppLogPath = GeneratePath(AppSettings["Logging:FileLoggingSettings:AppLogPath"]) ?? AppLogPath;
        //Log rolling interval (day, hour, minute)
        LogRollingIntervalConfig = AppSettings["Logging:FileLoggingSettings:LogRollingInterval"] ?? LogRollingIntervalConfig;
        // How often to run JQ Monitor
        PulseIntervalMinutes = double.Parse(AppSettings["JQMonitorServiceExecution:PulseIntervalMinutes"]?? PulseIntervalMinutes.ToString());
        // User can manually input custom config value for specific serverinstances to monitor
        SpecificServerinstances = AppSettings.GetSection("JQMonitorServiceExecution:SpecificServerInstances").Get<List<string>>()?.Select(ti => ti.ToUpperInvariant()).ToList() ?? SpecificServerinstances;
        // Days to retain cached Tenant instances
        CachedTenantRetentionDays = double.Parse(AppSettings["JQMonitorServiceExecution:CachedTenantRetentionDays"] ?? CachedTenantRetentionDays.ToString());
        // Days to retain cached version of service configuration files
        CachedServicesRetentionDays = double.Parse(AppSettings["JQMonitorServiceExecution:CachedServicesRetentionDays"] ?? CachedServicesRetentionDays.ToString());
        //Power Shell execution policy, by default set PowerShell version from registry
        PowerShellVersionMajor = int.Parse(AppSettings["JQMonitorServiceExecution:PowerShellVersionMajor"] ?? PowerShellVersionMajor.ToString()); // E.g. 11 for PowerShell version 11.X
        PowerShellVersionMinor = int.Parse(AppSettings["JQMonitorServiceExecution:PowerShellVersionMinor"] ?? PowerShellVersionMinor.ToString()); // E.g. X for PowerShell version X.0
        //Power Shell execution policy
        bool.TryParse(AppSettings["JQMonitorServiceExecution:SetExecutionPolicyUnrestricted"], out var setExecutionPolicy);
        SetExecutionPolicy = setExecutionPolicy;
        //Power Shell NavAdminTool
        bool.TryParse(AppSettings["JQMonitorServiceExecution:UseNavAdminTool"], out var useNavAdminTool);
        UseNavAdminTool = useNavAdminTool;

        // JQ Monitor Method
        MonitorCodeunitID = int.Parse(AppSettings["JQMonitorServiceMethods:MonitorCodeunitID"] ?? MonitorCodeunitID.ToString());
        // Each JQ Monitor Method
        MonitorMethodsSequentialExecute = AppSettings.GetSection("JQMonitorServiceMethods:MonitorMethodsSequentialExecute").Get<List<string>>() ?? MonitorMethodsSequentialExecute;
        // Log monitor pulse method for success
        LogPulseSuccessMethod = AppSettings["JQMonitorServiceMethods:LogPulseSuccessMethod"] ?? LogPulseSuccessMethod;
        // Log monitor pulse method for failure
        LogPulseFailureMethod = AppSettings["JQMonitorServiceMethods:LogPulseFailureMethod"] ?? LogPulseFailureMethod;
        // JQ Monitor Method - Sets the language that the service will use when commiting codeunits on the server
        RunUnderLanguageCode = AppSettings["JQMonitorServiceMethods:RunUnderLanguageCode"] ?? RunUnderLanguageCode;

        //Currently only support using the NAVAdminTool
        if (!UseNavAdminTool)
        {
            // Startup fails unless UseNavAdminTool is true.
            throw new NotImplementedException($"An alternative to using the NavAdminTool PowerShell cmdlets have not yet been implemented!");
        }
    }

    //Get server version folder path from Microsoft Dynamics NAV\Service folder
    private string GetServerVersion(string baseFolderPath)
    {
        // Returns the directory whose name is the highest whole number, the newest version, or null
        // when the folder is missing or has none.
        if (Directory.Exists(baseFolderPath))
        {
            string[] baseDirectories = Directory.GetDirectories(baseFolderPath);

            // Filter numeric subdirectories
            List<string> validSubDirs = baseDirectories
                .Select(Path.GetFileName)  // Get just the directory names
                .Where(dir => int.TryParse(dir, out _))  // Filter to only include numeric names
                .OrderByDescending(int.Parse)
                .ToList();

            // Select the newest version in the filtered list
            return validSubDirs.FirstOrDefault();
        }

        return null;
    }

    //Load the server version from Microsoft Dynamics NAV\Service folder
    private void LoadServerVersion()
    {
        try
        {
            // Check if new BC folder path exists on the device, if not use old NAV folder path
            bool isBcServer = Directory.Exists(_bcServerFolderPath);

            if (isBcServer)
            {
                ServerBasePath = _bcServerFolderPath;
            }
            else
            {
                ServerBasePath = _navServerFolderPath;
            }

            try
            {
                // A null version is joined as an empty string, which gives a path like
                // "base\\Service".
                ServerBasePath = ServerBasePath + @"\" + GetServerVersion(ServerBasePath) + @"\Service";
            }
            catch (Exception e)
            {
                throw new Exception($"Failed to load server version: {e.Message}");
            }
        }
        catch (Exception e)
        {
            throw new Exception($"Failed to load server version: {e.Message}");
        }
    }

    //Custom method to load path in AppSettings in order to get dynamic paths to the ProgramData folder
    private string? GeneratePath(string? pathSetting)
    {
        if (pathSetting == null)
            return null;

        var pathArray = pathSetting.Split('\\');
        //If first character is not a special folder, return the path as is
        if (pathArray[0].EndsWith(":"))
            return pathSetting;

        foreach (var path in pathArray)
        {
            // Segments like "{ProgramData}" are replaced by the matching system folder, and
            // unknown names are left in place.
            if (path.StartsWith("{") && path.EndsWith("}"))
            {
                var pathPart = LoadPathPart(path.Substring(1, path.Length - 2));
                if (!pathPart.Equals(""))
                {
                    pathSetting = pathSetting.Replace(path, pathPart);
                }
            }
        }

        //If directory does not exist, create it
        if (!Directory.Exists(pathSetting))
        {
            // The folder is created here, so loading the settings has a side effect on disk.
            Directory.CreateDirectory(pathSetting);
        }

        return pathSetting;
    }

    //Custom paths to get the paths to the ProgramData, LocalApplicationData, etc. folder
    private string LoadPathPart(string part)
    {
        // Unknown names give "", which leaves the placeholder unchanged.
        return part switch
        {
            "Directory" => AppDomain.CurrentDomain.BaseDirectory,
            "AppData" => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ProgramData" => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CommonAppData" => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CommonProgramFiles" => Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
            "CommonProgramFilesX86" => Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
            "CommonPrograms" => Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
            "Desktop" => Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            "DesktopDirectory" => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "LocalApplicationData" => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MyDocuments" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "ProgramFiles" => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "ProgramFilesX86" => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "Programs" => Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            _ => ""
        };
    }

    #endregion
}
