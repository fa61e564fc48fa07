/*
 * Installs or removes a Windows service by running sc.exe. For any action other than "uninstall",
 * it first runs the helper program named by the third argument and decrypts its standard output
 * with Credentials.DecryptCredentials. It splits the result into an account name, a password and a
 * start flag, then creates the service, sets its description and optionally starts it.
 * ExecuteCommand rethrows sc.exe failures, so Main's outer catch logs them and exits with code 1.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace InstallerActions;

class Program
{
    /// <summary>
    /// Errors are appended to this text file on the current user's desktop.
    /// </summary>
    private static readonly string LogFilePath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\NSMonitor_InstallerLog.txt";
    static void Main(string[] args)
    {

        // Three arguments are required even for uninstall, though that path never reads the third.
        if (args.Length < 3)
        {
            OutputError("Usage: InstallerAction.exe <ExecutablePath> <action> <winFormPath>");
            Environment.Exit(1);
        }

        string executablePath = args[0];
        string action = args[1];
        string winFormPath = args[2];
        string username = string.Empty;
        string password = string.Empty;
        bool needsPassword = false;
        bool startAfterInstallation = false;

        try
        {
            // The comparison ignores case, so "Uninstall" also skips the helper, and any other
            // word is treated as an install.
            if(!action.ToLowerInvariant().Equals("uninstall"))
            {
                Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = winFormPath,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                    }
                };
                process.Start();

                // Both streams are read to the end before WaitForExit, so the whole helper output
                // is captured.
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();

                process.WaitForExit();

                // A nonzero exit leaves needsPassword false, so the service is created without
                // obj= and password=.
                if (process.ExitCode == 0)
                {
                    // The decrypted text is split as "account|password|flag"; for example
                    // "svc|pw|TRUE" gives startAfterInstallation true because case is ignored.
                    // Fewer than three parts throw, the catch below logs it, and needsPassword
                    // stays false.
                    string[] credentials = Credentials.DecryptCredentials(output).Split('|');
                    username = credentials[0];
                    password = credentials[1];
                    startAfterInstallation = credentials[2].Equals("True", StringComparison.InvariantCultureIgnoreCase);
                    needsPassword = true;
                }
            }

        }
        catch (Exception ex)
        {
            OutputError($"Failed to execute winform to fetch credentials: {ex.Message}");
        }

        try
        {
            // This default is kept only if GetFileNameWithoutExtension throws; otherwise, for
            // example, "C:\\app\\Mon.exe" gives "Mon".
            string serviceName = "NSMonitorService";
            string description = "Monitorering af Navision Stat installationer";
            
            try
            {
                serviceName = Path.GetFileNameWithoutExtension(executablePath);
            }
            catch(Exception ex)
            {
                OutputError($"Failed to get app name from path: {ex.Message}");
            }

            if (action.ToLowerInvariant().Equals("uninstall"))
            {
                ExecuteCommand("delete", serviceName);
            }
            else
            {
                // Only installs check the file; uninstall needs only the derived name.
                if (!File.Exists(executablePath))
                {
                    OutputError($"The specified executable path does not exist: {executablePath}");
                    Environment.Exit(1);
                }

                if (needsPassword)
                {
                    // Each "option=" and its value go in as separate arguments, matching sc.exe's
                    // "option= value" syntax.
                    ExecuteCommand("create", serviceName, "binPath=", executablePath, "obj=", username, "password=", password);
                }
                else
                {
                    ExecuteCommand("create", serviceName, "binPath=", executablePath);

                }

                // This is reached only if create succeeded, because ExecuteCommand throws on
                // failure.
                ExecuteCommand("description", serviceName, description);

                if (startAfterInstallation)
                {
                    ExecuteCommand("start", serviceName);
                }
            }

        }
        catch (Exception ex)
        {
            OutputError($"Failed to create or remove service: {ex.Message}");
            Environment.Exit(1);
        }
    }

    static void ExecuteCommand(params string[] arguments)
    {
        try
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = "sc.exe";
                foreach (string argument in arguments)
                {
                    process.StartInfo.ArgumentList.Add(argument);
                }
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (!string.IsNullOrWhiteSpace(error) || process.ExitCode != 0)
                {
                    // Everything after "password= " in the joined command is masked before
                    // logging. Singleline lets .* also span newlines in the value.
                    string loggedCommand = Regex.Replace(string.Join(" ", arguments), "password= .*", "password= ***", RegexOptions.Singleline);
                    OutputError("Error in sc command: " + loggedCommand + ", " + error + output);
                    throw new Exception(error + output);
                }
            }
        }
        catch (Exception ex)
        {
            OutputError(ex.Message);

            // Rethrowing lets Main stop at the first failed sc.exe step.
            throw;
        }

    }

    static void OutputError(string message)
    {
        try
        {
            // Each entry is prefixed with the local time and a header line.
            File.AppendAllText(LogFilePath, $"{DateTime.Now}: {"ERROR IN INSTALLER ACTION:" + Environment.NewLine + message}\n");
        }
        catch (Exception ex)
        {

            // If the log file can't be written, the message goes to the console instead.
            Console.WriteLine("Logging failed: " + ex.Message);
        }
    }
}
