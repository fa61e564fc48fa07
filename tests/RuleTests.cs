/*
 * Checks, without starting the host, the helpers the pulse and the logging rely on.
 * PSCommandHandler's ToString output is compared as a whole, SQLHandler is tried on server names
 * and on a database that can't be read, and FileLoggerProvider is run through LoggerFactory for
 * each rolling interval.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using NSMonitorService.SQL;
using Talrenix.FileLogging.LoggingProvider;
using Talrenix.NSMonitorService.PS;

namespace Tests;

/// <summary>
/// The rules that the pulse and the logging rest on: the PowerShell script that a command becomes,
/// the SQL server name and its tenant fetch, and the log file of the file logger.
/// </summary>
public class RuleTests
{
    [Fact]
    public void PSCommandBecomesSetupLinesThenThePipelineWithEachKindOfValue()
    {
        // Covers each kind of value: a string with quotes, backticks and $, true, false, an empty
        // string, null, a $ variable, a script block and an integer.
        var command = new PSCommandHandler("Get-NavTenant")
            .AddParameter("ServerInstance", "NAV \"110\" `$x`")
            .AddParameter("Force", true)
            .AddParameter("WhatIf", false)
            .AddParameter("Tenant", "")
            .AddParameter("Argument", null)
            .AddParameter("Credential", "$psCredential")
            .AddCommand("Where-Object")
            .AddParameter("FilterScript", "$_.Id -ne 'default'")
            .AddParameter("First", 2);
        // The import and the credential are added after the pipeline but still come first in the
        // script.
        command.AddModuleImport(@"C:\Program Files\it's\NavAdminTool.ps1");
        command.AddCredential("o'user", "pa'ss");

        // Single quotes are doubled inside single-quoted strings. In double-quoted values, quotes,
        // backticks and $ get a backtick. True becomes a bare switch, while false, empty and null
        // are dropped. $psCredential stays unquoted, FilterScript goes in braces and the integer
        // is quoted.
        Assert.Equal(
            @"Import-Module 'C:\Program Files\it''s\NavAdminTool.ps1' | Out-Null;" +
            @"$psCredential = New-Object System.Management.Automation.PSCredential ('o''user', (ConvertTo-SecureString 'pa''ss' -AsPlainText -Force));" +
            "Get-NavTenant -ServerInstance \"NAV `\"110`\" ```$x``\" -Force -Credential $psCredential" +
            " | Where-Object -FilterScript { $_.Id -ne 'default' } -First \"2\"",
            command.ToString());
    }

    /// <summary>
    /// An empty server or "." means localhost, and MSSQLSERVER or an empty instance adds no
    /// instance part.
    /// </summary>
    [Theory]
    [InlineData("", "", "localhost")]
    [InlineData(".", "NAV", @"localhost\NAV")]
    [InlineData("SQL1", "MSSQLSERVER", "SQL1")]
    [InlineData("SQL1", "NAV", @"SQL1\NAV")]
    public void SqlServerNameJoinsTheInstanceButNotTheDefaultOne(string server, string instance, string expected)
    {
        Assert.Equal(expected, SQLHandler.GetSqlServerWithInstance(server, instance));
    }

    [Fact]
    public void TenantsFromADatabaseThatCannotBeReadAreAnErrorNotAnEmptyList()
    {
        var sqlHandler = new SQLHandler(LoggerFactory.Create(_ => { }).CreateLogger("Monitor"), "localhost", "", "Demo Database");

        // Any exception type passes; returning an empty list fails the test.
        Assert.ThrowsAny<Exception>(() => sqlHandler.GetTenants());
    }

    /// <summary>
    /// Any interval other than hour or minute, week included, gives a daily file.
    /// </summary>
    [Theory]
    [InlineData("day", "yyyyMMdd")]
    [InlineData("hour", "yyyyMMddHH")]
    [InlineData("minute", "yyyyMMddHHmm")]
    [InlineData("week", "yyyyMMdd")]
    public void FileLoggerWritesEntriesWithScopesAndExceptionToTheFileOfThePeriod(string rollingInterval, string fileDateFormat)
    {
        string logFolder = Path.Combine(ProgramRun.NewFolder(), "Logs");
        // WriteEntry writes each entry before Log returns, so the file is complete once the block
        // ends.
        using (var loggerFactory = LoggerFactory.Create(logging => logging.AddProvider(new FileLoggerProvider(logFolder, rollingInterval))))
        {
            var logger = loggerFactory.CreateLogger("Monitor");
            using (logger.BeginScope("ServerInstance: NAV110"))
            using (logger.BeginScope("Tenant: default"))
            {
                logger.LogError(new InvalidOperationException("codeunit failed"), "Pulse failed");
            }
            // The scopes have ended by now, so this line has none.
            logger.LogInformation("Next pulse");
        }

        string logFile = Assert.Single(Directory.GetFiles(logFolder));
        // The file is named log_<period>.txt, so removing the prefix leaves the formatted period.
        string fileDate = Path.GetFileNameWithoutExtension(logFile)["log_".Length..];
        // ParseExact throws if the name was written in a different format, and the period must
        // fall within the last day.
        Assert.InRange(DateTime.ParseExact(fileDate, fileDateFormat, CultureInfo.InvariantCulture), DateTime.Now.AddDays(-1), DateTime.Now);
        string[] lines = File.ReadAllLines(logFile);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[Error\] Monitor: ServerInstance: NAV110 => Tenant: default => Pulse failed$", lines[0]);
        // The exception was never thrown, so it has no stack trace and takes just this one line;
        // the next entry is lines[2].
        Assert.Equal("System.InvalidOperationException: codeunit failed", lines[1]);
        Assert.EndsWith(" [Information] Monitor: Next pulse", lines[2]);
    }
}
