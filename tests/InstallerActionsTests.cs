/*
 * Each test runs the built InstallerAction.dll through dotnet in its own temporary folder, then
 * checks the service record, exit code or installer log. PATH puts the stubs folder first, so its
 * sc.exe is found and records each service as a file under _servicesFolder. xUnit creates a new
 * instance for every test, so no test sees another's services or log.
 */
namespace Tests;

/// <summary>
/// Runs the built InstallerAction as the installer does, with stubs/ first on PATH for sc.exe
/// and stubs/credentials-form as the form.
/// </summary>
public class InstallerActionsTests
{
    private readonly string _folder = ProgramRun.NewFolder();
    private readonly string _servicesFolder;
    private readonly string _executablePath;
    private readonly Dictionary<string, string> _environment;

    public InstallerActionsTests()
    {
        _servicesFolder = Path.Combine(_folder, "services");
        _executablePath = Path.Combine(_folder, "NSMonitorService.exe");
        // An empty file is enough, because install only needs the executable path to exist; the
        // missing-path test shows what happens when it does not.
        File.WriteAllText(_executablePath, "");
        _environment = new Dictionary<string, string>
        {
            ["PATH"] = ProgramRun.Stubs + ":" + Environment.GetEnvironmentVariable("PATH"),
            ["SC_SERVICES_DIR"] = _servicesFolder
        };
    }

    private int RunInstallerAction(params string[] arguments)
    {
        // The dll path goes before the test's own arguments; the output is dropped and only the
        // exit code is returned.
        return ProgramRun.Run("dotnet", _folder, _environment, [Path.Combine(AppContext.BaseDirectory, "InstallerAction.dll"), .. arguments]).ExitCode;
    }

    /// <summary>
    /// The service's record file is named after the service and holds one key=value line per
    /// setting.
    /// </summary>
    private string ServiceRecord => File.ReadAllText(Path.Combine(_servicesFolder, "NSMonitorService"));

    // The Desktop folder is empty on Linux, so the log lands in the working folder
    private string InstallerLog => File.ReadAllText(Path.Combine(_folder, "\\NSMonitor_InstallerLog.txt"));

    [Fact]
    public void InstallWithCredentialsCreatesDescribesAndStartsTheService()
    {
        // Without these variables, as in the next test, the form counts as failed.
        _environment["FORM_USER"] = @"DOMAIN\svc-monitor";
        _environment["FORM_PASSWORD"] = "S3cret \"pass";
        _environment["FORM_START"] = "True";

        RunInstallerAction(_executablePath, "install", Path.Combine(ProgramRun.Stubs, "credentials-form"));

        // User and password reach the record exactly as given, backslash and quote included, and
        // FORM_START adds state=running.
        Assert.Equal(
            $"binPath={_executablePath}\nobj=DOMAIN\\svc-monitor\npassword=S3cret \"pass\ndescription=Monitorering af Navision Stat installationer\nstate=running\n",
            ServiceRecord);
    }

    [Fact]
    public void InstallWhenTheFormFailsCreatesTheServiceWithoutAnAccount()
    {
        // A failed form still exits 0; the record just has no obj or password line.
        Assert.Equal(0, RunInstallerAction(_executablePath, "install", Path.Combine(ProgramRun.Stubs, "credentials-form")));

        Assert.Equal($"binPath={_executablePath}\ndescription=Monitorering af Navision Stat installationer\n", ServiceRecord);
    }

    [Fact]
    public void InstallOfAMissingExecutableIsLoggedAndExitsOne()
    {
        string missingPath = Path.Combine(_folder, "Missing.exe");

        Assert.Equal(1, RunInstallerAction(missingPath, "install", Path.Combine(ProgramRun.Stubs, "credentials-form")));

        Assert.Contains("The specified executable path does not exist: " + missingPath, InstallerLog);
        // Because the services folder was never created, no service was made for the missing
        // executable.
        Assert.False(Directory.Exists(_servicesFolder));
    }

    [Fact]
    public void UninstallDeletesTheServiceAndAMissingServiceIsLogged()
    {
        // Setup only: the service is installed without a form, and the exit code is not checked.
        RunInstallerAction(_executablePath, "install", "no-form");

        Assert.Equal(0, RunInstallerAction(_executablePath, "uninstall", "no-form"));
        Assert.False(File.Exists(Path.Combine(_servicesFolder, "NSMonitorService")));

        // Once the record is gone, a second uninstall makes sc fail with 1060, which is logged,
        // and the action exits 1.
        Assert.Equal(1, RunInstallerAction(_executablePath, "uninstall", "no-form"));
        Assert.Contains("Error in sc command: delete NSMonitorService, [SC] OpenService FAILED 1060", InstallerLog);
    }

    [Fact]
    public void TooFewArgumentsLogTheUsageAndExitOne()
    {
        // The form path is left out, so two arguments are too few.
        Assert.Equal(1, RunInstallerAction(_executablePath, "install"));

        Assert.Contains("Usage: InstallerAction.exe <ExecutablePath> <action> <winFormPath>", InstallerLog);
    }
}
