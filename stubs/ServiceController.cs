// Stand-in for the Windows service control manager's System.ServiceProcess.ServiceController,
// compiled into NSMonitorService on non-Windows builds only. It reads the service records that
// stubs/sc.exe keeps in the folder SC_SERVICES_DIR names (default /tmp/sc-services).
namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    Running = 4
}

public class ServiceController : IDisposable
{
    private readonly string _recordPath;

    public ServiceController(string name)
    {
        _recordPath = Path.Combine(Environment.GetEnvironmentVariable("SC_SERVICES_DIR") ?? "/tmp/sc-services", name);
    }

    // Running once the record holds "state=running" (sc start), Stopped otherwise
    public ServiceControllerStatus Status
    {
        get
        {
            if (!File.Exists(_recordPath))
            {
                throw new InvalidOperationException($"Service {Path.GetFileName(_recordPath)} was not found on computer '.'.");
            }

            return File.ReadAllLines(_recordPath).Contains("state=running") ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        }
    }

    public void Dispose()
    {
    }
}
