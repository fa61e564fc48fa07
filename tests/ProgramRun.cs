/*
 * Runs programs and scripts from the checkout as their own processes, then returns their exit code
 * together with stdout and stderr. RepositoryRoot is found four levels above the test output
 * folder, and NewFolder gives each caller a fresh temporary folder.
 */
using System.Diagnostics;

namespace Tests;

/// <summary>
/// Runs a program or script of the checkout as its own process, for the jobs that start one.
/// </summary>
public static class ProgramRun
{
    /// <summary>
    /// From tests/bin/Debug/net10.0/ the four ".." steps pass Debug, bin and tests to the
    /// repository root.
    /// </summary>
    public static readonly string RepositoryRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    public static readonly string Stubs = Path.Combine(RepositoryRoot, "stubs");

    public static (int ExitCode, string Output) Run(string fileName, string workingDirectory, Dictionary<string, string> environment, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var variable in environment)
        {
            // These entries are added on top of the environment inherited from the test process
            // and replace any inherited variable with the same name.
            startInfo.Environment[variable.Key] = variable.Value;
        }

        using var process = Process.Start(startInfo)!;
        // stderr is read in the background while stdout is read to its end, so a child that fills
        // one pipe never blocks on it.
        var error = process.StandardError.ReadToEndAsync();
        // The output is all of stdout followed by all of stderr, not interleaved.
        string output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    public static string NewFolder()
    {
        return Directory.CreateTempSubdirectory("nsmonitor-test-").FullName;
    }
}
