/*
 * Runs a PSCommandHandler script in a separate PowerShell process, optionally pinned to a
 * configured version. Before running, it adds setup lines that set the execution policy when
 * configured, import NavAdminTool.ps1 from the server folder and, when a user is given, build a
 * credential. Results are left in public properties, and LastCodeunitMessageOutput is filled from
 * warnings raised during the run. Read these properties right after ExecutePowerShellCommand
 * returns, because the next call on the same handler updates them. ANSI escape sequences are
 * stripped from the text results before the method returns.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text.RegularExpressions;

namespace Talrenix.NSMonitorService.PS
{
    public class PowerShellHandler
    {
        private readonly ILogger _logger;
        /// <summary>
        /// This is appended directly to serverBasePath, so a base ending in \Service gives
        /// \Service\NavAdminTool.ps1.
        /// </summary>
        private const string NavAdminToolRelativePath = @"\NavAdminTool.ps1";
        private string _serviceName;
        private string _navAdminToolPath;
        private bool _useSpecificVersion = false;
        private int _versionMajor = 0;
        private int _versionMinor = 0;
        public bool HadErrors { get; set; }
        public string LastError { get; set; } = string.Empty;
        public string LastOutput { get; set; } = string.Empty;
        public PSCommandHandler LastCommand { get; set; } = new PSCommandHandler("");
        public string LastCodeunitMessageOutput { get; set; } = string.Empty;
        public Collection<PSObject> LastResults { get; set; } = new Collection<PSObject>();

        /// <summary>
        /// When useLatestPSVersion is false, the major and minor version are read from the
        /// AppConfiguration singleton.
        /// </summary>
        public PowerShellHandler(string serviceName, string serverBasePath, bool useLatestPSVersion, ILogger logger)
        {
            _logger = logger;
            this._serviceName = serviceName;
            this._navAdminToolPath = $"{serverBasePath}{NavAdminToolRelativePath}";
            if (!useLatestPSVersion)
            {
                this._useSpecificVersion = true;
                this._versionMajor = Configuration.AppConfiguration.GetAppConfiguration().PowerShellVersionMajor;
                this._versionMinor = Configuration.AppConfiguration.GetAppConfiguration().PowerShellVersionMinor;
            }
        }

        /// <summary>
        /// Leaves _useSpecificVersion false, so the default PowerShell process is started.
        /// </summary>
        public PowerShellHandler(string serviceName, string serverBasePath, ILogger logger)
        {
            _logger = logger;
            this._serviceName = serviceName;
            this._navAdminToolPath = $"{serverBasePath}{NavAdminToolRelativePath}";
        }

        public bool ExecutePowerShellCommand(
            PSCommandHandler command, 
            string psCredentialUser = "", 
            string psCredentialPass = "")
        {
            // LastError and LastCodeunitMessageOutput are not cleared here, so they keep their
            // earlier values unless this run sets them.
            LastCommand = command;
            HadErrors = false;
            PowerShellProcessInstance? powerShellProcessInstance = null;
            Runspace? runSpace = null;
            PowerShell? powerShell = null;
            try
            {
                // The version-pinned form passes no credential, an empty initialization script,
                // and false for the 32-bit WoW64 option.
                using (powerShellProcessInstance = this._useSpecificVersion ? new(new Version(_versionMajor, _versionMinor), null, ScriptBlock.Create(""), false) : new())
                {
                    using (runSpace = RunspaceFactory.CreateOutOfProcessRunspace(null, powerShellProcessInstance))
                    {
                        using (powerShell = PowerShell.Create())
                        {
                            powerShell.Runspace = runSpace;
                            powerShell.Runspace.Open();

                            // Setup lines are appended to the caller's handler itself, so they
                            // become part of its text.
                            if (Configuration.AppConfiguration.GetAppConfiguration().SetExecutionPolicy)
                            {
                                command.AddExecutionPolicy("Unrestricted");
                            }

                            command.AddModuleImport(this._navAdminToolPath);

                            // The script is logged before the credential line is added, so the
                            // trace does not show the user or password.
                            _logger.LogTrace($"PS, COMMAND: {command.ToString()}");

                            if (!string.IsNullOrEmpty(psCredentialUser))
                            {
                                command.AddCredential(psCredentialUser, psCredentialPass);
                            }

                            command.ApplyTo(powerShell);

                            // The handler is subscribed before Invoke so that warnings written
                            // during the run reach OnWarningReceived.
                            powerShell.Streams.Warning.DataAdded += OnWarningReceived;
                            LastResults = powerShell.Invoke();

                            if (LastResults.Count > 0)
                            {
                                // Each result object's ToString output goes on its own line.
                                LastOutput = string.Join("\n", LastResults.Select(r => r.ToString()));
                            }
                            else
                            {
                                LastOutput = string.Empty;
                            }

                            // PowerShell's HadErrors covers errors written to the error stream
                            // even when Invoke returns normally; thrown exceptions are handled in
                            // the catch.
                            HadErrors = powerShell.HadErrors;
                            if (HadErrors)
                            {
                                LastError = string.Join("\n", powerShell.Streams.Error.Select(e => e.ToString()));
                            }

                            powerShell.Streams.Warning.DataAdded -= OnWarningReceived;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures such as a process that cannot start or a runspace that cannot open end
                // up here, and the method then returns false instead of throwing.
                HadErrors = true;
                LastError = e.Message;
            }
            finally
            {
                powerShell?.Dispose();
                runSpace?.Dispose();
                powerShellProcessInstance?.Dispose();
            }

            //Clean LastError, LastOutput and LastCodeunitMessageOutput from buffer characters
            LastError = Regex.Replace(LastError, @"\x1b\[[\d;]*[a-zA-Z]", "");
            // The pattern removes ANSI escape sequences such as ESC[31m and ESC[0m, so
            // ESC[31mFailedESC[0m becomes Failed.
            LastOutput = Regex.Replace(LastOutput, @"\x1b\[[\d;]*[a-zA-Z]", "");
            LastCodeunitMessageOutput = Regex.Replace(LastCodeunitMessageOutput, @"\x1b\[[\d;]*[a-zA-Z]", "");

            _logger.LogTrace($"PS, RESULT:, HadErrors = {HadErrors}");
            // Returns true only when neither the script nor the hosting steps reported an error.
            return !HadErrors;
        }

        private void OnWarningReceived(object? sender, DataAddedEventArgs args)
        {
            // Output the warning captured
            if (sender is PSDataCollection<WarningRecord> warningRecords)
            {
                // args.Index points at the warning just added to the collection that raised the
                // event.
                var lastWarning = warningRecords[args.Index];
                _logger.LogDebug($"Captured Warning: {lastWarning.Message}");
                //Captures the latest log message added by a Codeunit to inform server that monitor has completed 
                LastCodeunitMessageOutput = lastWarning.Message;
            }
        }
    }
}
