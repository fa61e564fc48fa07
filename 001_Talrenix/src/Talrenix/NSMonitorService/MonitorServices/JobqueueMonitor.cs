/*
 * Runs one monitoring pass over every running server instance, each of its tenants and each
 * company. For each company it calls the configured monitor codeunit methods in order, then a
 * pulse-logging method that reports how many of them succeeded. InvokeMonitorServiceAsync drives
 * the loops and filters the instances, while InvokeJQMonitorMethods handles one company and
 * reports whether its pulse call went through. The shared _processedTenants list is cleared at the
 * start of each pass, so a database reached through several instances or tenants is monitored only
 * once per pass. All settings come from the AppConfiguration singleton, and the work runs
 * synchronously before a completed task is returned.
 */
using Microsoft.Extensions.Logging;
using NSMonitorService.MonitorServices;
using Talrenix.NSMonitorService.Configuration;
using Talrenix.NSMonitorService.ServiceTier;
using System.Management.Automation;

namespace Talrenix.NSMonitorService.MonitorServices;

public class JobqueueMonitor : IMonitorService
{
    private readonly ILogger<JobqueueMonitor> _logger;
    private readonly ApplicationServer _appServer;
    private AppConfiguration _configuration;
    /// <summary>
    /// Each key is the database server and database name joined together, and an entry is added
    /// only after a company's pulse call succeeds.
    /// </summary>
    private List<string> _processedTenants = new List<string>();
    public JobqueueMonitor(ILogger<JobqueueMonitor> logger)
    {
        _logger = logger;
        _appServer = new ApplicationServer(logger);
        _configuration = AppConfiguration.GetAppConfiguration();
    }

    public Task InvokeMonitorServiceAsync()
    {
        _logger.LogInformation("Invoke JobQueueMonitor");
        // Clearing here limits deduplication to a single pass, so every database is monitored
        // again on the next call.
        _processedTenants.Clear();

        var serverInstances = _appServer.GetServerInstances();

        bool useSpecificServerinstance = false;

        // An empty list means every instance is monitored; otherwise only the named instances are.
        if (_configuration.SpecificServerinstances.Count > 0)
        {
            useSpecificServerinstance = true;
            _logger.LogInformation($"Using {_configuration.SpecificServerinstances.Count} specific serverinstances");
        }

        // Configured names were upper-cased when they were loaded, so upper-casing each instance
        // name below makes the match case-insensitive.
        foreach (var serverInstance in serverInstances)
        {
            //Check if user has defined specific serverinstances to monitor
            if (useSpecificServerinstance && !_configuration.SpecificServerinstances.Contains(serverInstance.Name.ToUpperInvariant())) //Check if serverinstance is in the list of specific serverinstances
            {
                _logger.LogTrace($"Skipping serverinstance {serverInstance.Name} at it is not in the list of specific serverinstances to monitor");
                continue;
            }

            using (_logger.BeginScope($"Serverinstance: {serverInstance.Name}"))
            {
                //Check if serverinstance is running
                if (serverInstance.GetServiceStatus() != System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    _logger.LogWarning($"Service {serverInstance.Name} is not running");
                    continue;
                }

                _logger.LogTrace($"Iterating tenants");
                //Iterate all Tenant instances
                foreach (var tenant in serverInstance.GetTenants())
                {
                    using (_logger.BeginScope($"ServerInstance: {serverInstance.Name}, Tenant: {tenant.Id}"))
                    {
                        // A database already monitored in this pass through another instance or
                        // tenant is skipped. A tenant that gets past this check has all of its
                        // companies handled, even after the first success marks it.
                        if (_processedTenants.Contains(tenant.DatabaseServer + tenant.DatabaseName))
                        {
                            _logger.LogTrace("Tenant already processed");
                            continue;
                        }
                        _logger.LogTrace("Iterating companies");
                        //Iterate all companies for each instance and invoke monitor methods
                        foreach (var companyName in tenant.Companies)
                        {
                            using (_logger.BeginScope($"ServerInstance: {serverInstance.Name}, Tenant: {tenant.Id}, Company: {companyName}"))
                            {
                                _logger.LogTrace("Invoking monitor for company " + companyName);
                                //Invoke monitor methods
                                if (InvokeJQMonitorMethods(serverInstance, tenant, companyName, _configuration.RunUnderLanguageCode))
                                {
                                    // The tenant is marked only when the pulse call succeeds, so a
                                    // database whose pulse failed is tried again from the next
                                    // instance or tenant in this pass.
                                    _processedTenants.Add(tenant.DatabaseServer + tenant.DatabaseName);
                                }
                            }
                        }
                    }
                }
            }
        }
        
        // All of the work above is synchronous, so the task is already complete when it is
        // returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns true when the pulse method call succeeds, even if some monitor methods failed; those
    /// failures are carried inside the pulse argument instead.
    /// </summary>
    private bool InvokeJQMonitorMethods(ServerInstance instance, Tenant tenant, string companyName, string languageCode)
    {
        // The start date and time are captured in UTC before any method runs and formatted as
        // ddMMyyyy and HHmmss, with no separators.
        var utcTimeNow = DateTime.Now.ToUniversalTime();
        var startDate = utcTimeNow.ToString("ddMMyyyy");
        var startTime = utcTimeNow.ToString("HHmmss");

        int monitorMethodsInvoked = 0;
        int monitorMethodsToInvoke = _configuration.MonitorMethodsSequentialExecute.Count;
        var psError = string.Empty;
        // Methods run one at a time in the configured order; a failure does not stop the rest and
        // is only added to psError.
        foreach (var monitorMethod in _configuration.MonitorMethodsSequentialExecute)
        {
            if (instance.InvokeCodeunit(tenant.Id, companyName, _configuration.MonitorCodeunitID, monitorMethod, "", languageCode))
            {
                //All ok in executing the monitor method
                _logger.LogDebug($"Database:{tenant.DatabaseName}, \"{companyName}\": Monitor method {monitorMethod} invoked successfully!");
                monitorMethodsInvoked++;
            }
            else
            {
                if (psError.Equals(string.Empty))
                {
                    psError = $"Error invoking monitor method(s): {monitorMethod}";
                }
                else
                {
                    // With methods A, B and C where A and C fail, psError becomes "Error invoking
                    // monitor method(s): A, C".
                    psError = $"{psError}, {monitorMethod}";
                }
            }
        }
        //Pulse every x minutes to let NS know the Monitor Service is still up and running
        string pulseMessage = $"NS Monitor Service Pulse: {monitorMethodsInvoked}/{monitorMethodsToInvoke} monitor methods invoked successfully";
        string pulseArgument = pulseMessage;
        string logFunction = _configuration.LogPulseSuccessMethod;

        // Any shortfall switches to the failure method and appends the error list. For example, 2
        // of 3 gives "NS Monitor Service Pulse: 2/3 monitor methods invoked successfully|Error
        // invoking monitor method(s): B (See logs for details)". With no methods configured the
        // count is 0/0, and the success method is used.
        if (monitorMethodsInvoked != monitorMethodsToInvoke)
        {
            psError += " (See logs for details)";
            logFunction = _configuration.LogPulseFailureMethod;
            pulseArgument = $"{pulseArgument}|{psError}";
        }
        utcTimeNow = DateTime.Now.ToUniversalTime();
        string dateToday = utcTimeNow.ToString("ddMMyyyy");
        string timeNow = utcTimeNow.ToString("HHmmss");

        // The final argument holds pipe-separated fields: the message, the optional error text,
        // then start date, start time, end date and end time.
        pulseArgument = $"{pulseArgument}|{startDate}|{startTime}|{dateToday}|{timeNow}";

        if (instance.InvokeCodeunit(tenant.Id, companyName, _configuration.MonitorCodeunitID, logFunction, pulseArgument, languageCode))
        {
            _logger.LogDebug($"Invoke {logFunction}, {tenant.DatabaseName}, \"{companyName}\": {pulseMessage}");
            return true;
        }

        return false;
    }
}
