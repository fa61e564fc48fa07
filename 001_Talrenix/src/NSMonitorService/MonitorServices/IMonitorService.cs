namespace NSMonitorService.MonitorServices;

//IMonitorService: Interface so other monitor services can be added in the future
public interface IMonitorService
{
    /// <summary>
    /// Called once for each monitor run.
    /// </summary>
    public Task InvokeMonitorServiceAsync();
}
