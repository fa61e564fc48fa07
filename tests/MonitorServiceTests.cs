/*
 * MonitorHost is a class fixture that xUnit builds once for all MonitorServiceTests. It points
 * ProgramFiles and SC_SERVICES_DIR at a temporary folder and lays out the NAV110 instance with
 * make-install. It then builds and starts the host from AppConfiguration, waits until the first
 * pulse is logged and stops the host, keeping that pulse's log and NAV110's calls.log. Tests then
 * read these snapshots, call Pulse on the stopped host's monitor with instances they added, or
 * start the built NSMonitorService.dll as a separate process. Instances added by one test remain
 * for the others, so each Pulse names the instances it covers.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NSMonitorService.MonitorServices;
using Talrenix.NSMonitorService.Configuration;

namespace Tests;

/// <summary>
/// NSMonitorService built from its shipped appsettings.json, as Program.Main builds it, on the
/// stand-in install that stubs/make-install makes: the host is started until its first pulse ends.
/// </summary>
public class MonitorHost
{
    public readonly string ProgramFiles = ProgramRun.NewFolder();
    public readonly string ServicesFolder;
    public readonly AppConfiguration Configuration;
    public readonly IHost Host;
    public readonly string[] FirstPulseLog;
    public readonly string[] FirstPulseCalls;

    public MonitorHost()
    {
        ServicesFolder = Path.Combine(ProgramFiles, "services");
        // Both variables are set before the configuration is read, so the service finds the
        // install and the service records under the temporary folder.
        Environment.SetEnvironmentVariable("ProgramFiles", ProgramFiles);
        Environment.SetEnvironmentVariable("SC_SERVICES_DIR", ServicesFolder);
        AddInstance("NAV110");

        Configuration = AppConfiguration.GetAppConfiguration();
        // Old files in AppLogPath are cleared so that the folder holds only this run's log file,
        // which the wait loop below looks up.
        Array.ForEach(Directory.GetFiles(Configuration.AppLogPath), File.Delete);
        Host = Configuration.Build();
        Host.StartAsync().Wait();
        string logFile = null;
        // Checks every 100 ms, up to 3000 times (about five minutes), until the log contains "Next
        // pulse in", which the first pulse writes at its end. If no file ever appears, logFile
        // stays null, the ReadAllLines below throws and the fixture fails.
        for (int wait = 0; wait < 3000 && (logFile == null || !File.ReadAllText(logFile).Contains("Next pulse in")); wait++)
        {
            Thread.Sleep(100);
            logFile = Directory.GetFiles(Configuration.AppLogPath).SingleOrDefault();
        }
        // Stopping the host halts its background loop, so every later pulse comes only from Pulse
        // calls.
        Host.StopAsync().Wait();
        FirstPulseLog = File.ReadAllLines(logFile);
        FirstPulseCalls = File.ReadAllLines(CallsLog("NAV110"));
    }

    public void AddInstance(string name, string database = "Demo Database NAV (11-0)")
    {
        // make-install takes the Program Files folder, the instance name and its database; no
        // extra environment variables are passed.
        ProgramRun.Run("bash", ProgramFiles, [], Path.Combine(ProgramRun.Stubs, "make-install"), ProgramFiles, name, database);
    }

    public string InstanceFolder(string name) => Path.Combine(ProgramFiles, "Microsoft Dynamics NAV/110/Service/Instances", name);

    public string CallsLog(string name) => Path.Combine(InstanceFolder(name), "calls.log");

    // Pulses the host's own monitor, on the listed instances only, rescanning them unless cached
    public void Pulse(double cachedServicesRetentionDays, params string[] specificServerInstances)
    {
        Configuration.CachedServicesRetentionDays = cachedServicesRetentionDays;
        Configuration.SpecificServerinstances = specificServerInstances.ToList();
        // Exactly one IMonitorService must be registered; Wait blocks until the pulse ends and
        // throws if the pulse fails.
        Host.Services.GetServices<IMonitorService>().Single().InvokeMonitorServiceAsync().Wait();
    }
}

public class MonitorServiceTests : IClassFixture<MonitorHost>
{
    /// <summary>
    /// Each pulse-result line ends with two 8-digit|6-digit pairs and then a tab and da-DK.
    /// </summary>
    private const string PulseTimes = @"\|\d{8}\|\d{6}\|\d{8}\|\d{6}\tda-DK$";
    /// <summary>
    /// The built service sits in the build output folder below the repository root.
    /// </summary>
    private static readonly string ServiceProgram = Path.Combine(ProgramRun.RepositoryRoot, "001_Talrenix/src/bin/Debug/net10.0");
    private readonly MonitorHost _monitor;

    public MonitorServiceTests(MonitorHost monitor)
    {
        _monitor = monitor;
    }

    [Fact]
    public void StartBuildsTheHostThatPulsesAndWritesTheLogFile()
    {
        Assert.Contains(_monitor.FirstPulseLog, line => line.Contains("[Information] Talrenix.NSMonitorService.MainBackgroundService: Service pulsing at:"));
        Assert.Contains(_monitor.FirstPulseLog, line => line.EndsWith("Loaded 1 server instances to the cache"));
        Assert.Contains(_monitor.FirstPulseLog, line => line.EndsWith("Next pulse in 5 minutes"));
    }

    [Fact]
    public void PulseInvokesEveryMonitorMethodForEveryCompanyThenLogsSuccess()
    {
        // Six calls means two companies with three calls each: the two monitor methods, then the
        // pulse result.
        Assert.Equal(6, _monitor.FirstPulseCalls.Length);
        // The slices [..3] and [3..] split the calls by company, in the order they were written.
        foreach (var (company, calls) in new[] { ("CRONUS Danmark A/S", _monitor.FirstPulseCalls[..3]), ("My Company", _monitor.FirstPulseCalls[3..]) })
        {
            // Fields are separated by tabs; the monitor methods leave the field before da-DK
            // empty.
            Assert.Equal($"default\t{company}\t50000\tMonitorJobQueueEntries\t\tda-DK", calls[0]);
            Assert.Equal($"default\t{company}\t50000\tMonitorJobQueueLogEntries\t\tda-DK", calls[1]);
            // 2/2 because both monitor methods worked, so the result goes to LogPulseSuccess.
            Assert.Matches($"^default\t{company}\t50000\tLogPulseSuccess\tNS Monitor Service Pulse: 2/2 monitor methods invoked successfully{PulseTimes}", calls[2]);
        }
    }

    [Fact]
    public void MethodThatTheCodeunitLacksMakesThePulseLogFailureNamingIt()
    {
        _monitor.AddInstance("BROKEN", "Broken Database");
        // The file lists the methods this codeunit offers; leaving out MonitorJobQueueLogEntries
        // makes that call fail.
        File.WriteAllLines(Path.Combine(_monitor.InstanceFolder("BROKEN"), "codeunit-50000.txt"), ["MonitorJobQueueEntries", "LogPulseFailure"]);

        _monitor.Pulse(0, "BROKEN");

        string[] calls = File.ReadAllLines(_monitor.CallsLog("BROKEN"));
        // There are still six lines, three per company, so the failed call is recorded as well;
        // calls[5] is the second company's result.
        Assert.Equal(6, calls.Length);
        Assert.Matches("^default\tMy Company\t50000\tLogPulseFailure\tNS Monitor Service Pulse: 1/2 monitor methods invoked successfully" +
            @"\|Error invoking monitor method\(s\): MonitorJobQueueLogEntries \(See logs for details\)" + PulseTimes, calls[5]);
    }

    [Fact]
    public void InstanceNotRunningOrNotListedIsSkipped()
    {
        _monitor.AddInstance("STOPPED", "Stopped Database");
        // With its service record gone, the instance does not count as running.
        File.Delete(Path.Combine(_monitor.ServicesFolder, "MicrosoftDynamicsNavServer$STOPPED"));

        _monitor.Pulse(0, "STOPPED");

        Assert.False(File.Exists(_monitor.CallsLog("STOPPED")));
        // NAV110 is not among the listed instances, so its calls.log still holds only the first
        // pulse.
        Assert.Equal(_monitor.FirstPulseCalls, File.ReadAllLines(_monitor.CallsLog("NAV110")));
    }

    [Fact]
    public void TwoInstancesOnOneDatabaseAreHandledOnceAPulse()
    {
        _monitor.AddInstance("SHARED1", "Shared Database");
        _monitor.AddInstance("SHARED2", "Shared Database");

        _monitor.Pulse(0, "SHARED1", "SHARED2");

        // Both instances share one database, so exactly one of them gets a calls.log.
        Assert.Single(new[] { "SHARED1", "SHARED2" }, name => File.Exists(_monitor.CallsLog(name)));
    }

    [Fact]
    public void InstancesAreCachedForTheRetentionDays()
    {
        // With retention 0 the pulse rescans and caches the instances found before LATE exists;
        // with retention 1 the next pulse reads that cache, so it does not see LATE.
        _monitor.Pulse(0, "NONE");
        _monitor.AddInstance("LATE", "Late Database");

        _monitor.Pulse(1, "LATE");

        Assert.False(File.Exists(_monitor.CallsLog("LATE")));
    }

    [Fact]
    public void StartTakesTheBusinessCentralFolderWhenItExists()
    {
        string programFiles = ProgramRun.NewFolder();
        // The backslash joins the parts as on Windows; on Linux it is an ordinary name character,
        // so these folders sit beside programFiles under names that begin with it, which is how
        // the expected message below builds the path.
        Directory.CreateDirectory(programFiles + @"\Microsoft Dynamics NAV/110");
        Directory.CreateDirectory(programFiles + @"\Microsoft Dynamics 365 Business Central/Tools");
        // Versions 90 to 140 along with a Tools folder; the message names 140, the highest of
        // them.
        for (int version = 90; version <= 140; version++)
        {
            Directory.CreateDirectory(programFiles + $@"\Microsoft Dynamics 365 Business Central/{version}");
        }

        // timeout stops the service after 8 seconds if it keeps running; the exit code is ignored
        // and only the combined output is checked.
        var (_, output) = ProgramRun.Run("timeout", programFiles, new() { ["ProgramFiles"] = programFiles }, "8", "dotnet", Path.Combine(ServiceProgram, "NSMonitorService.dll"));

        // The 140 folder has no Service subfolder, so start reports the base path as not found.
        Assert.Contains($@"Server base path not found: {programFiles}\Microsoft Dynamics 365 Business Central\140\Service", output);
    }

    [Fact]
    public void StartIsRefusedWithoutTheNavAdminTool()
    {
        string program = Path.Combine(ProgramRun.NewFolder(), "NSMonitorService");
        // The build output is copied so that editing appsettings.json leaves the built program
        // unchanged.
        ProgramRun.Run("cp", ProgramRun.RepositoryRoot, [], "-r", ServiceProgram, program);
        string settings = Path.Combine(program, "appsettings.json");
        // Plain text replace: it only takes effect if the shipped file spells the setting exactly
        // this way.
        File.WriteAllText(settings, File.ReadAllText(settings).Replace("\"UseNavAdminTool\": true", "\"UseNavAdminTool\": false"));

        var (exitCode, output) = ProgramRun.Run("dotnet", program, [], Path.Combine(program, "NSMonitorService.dll"));

        Assert.NotEqual(0, exitCode);
        Assert.Contains("System.NotImplementedException: An alternative to using the NavAdminTool PowerShell cmdlets have not yet been implemented!", output);
    }
}
