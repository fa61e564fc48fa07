/*
 * Builds a single PowerShell script string. Setup commands come first, each ended with a
 * semicolon, followed by a pipeline of commands joined with " | ", each with its parameters
 * rendered. Callers chain AddCommand and AddParameter and add setup lines, then ApplyTo hands the
 * whole text to a PowerShell object as one script.
 */
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;

namespace Talrenix.NSMonitorService.PS;

public class PSCommandHandler
{
    /// <summary>
    /// Setup commands are complete script lines stored as script Commands; they are emitted before
    /// the pipeline, in the order they were added.
    /// </summary>
    private readonly List<Command> _setupCommands;
    private readonly List<Command> _commands;
    public PSCommandHandler(string command)
    {
        this._setupCommands = new List<Command>();
        // The first command is always present, so AddParameter always has a last command to attach
        // to.
        this._commands = new List<Command>
            {
                new Command(command)
            };
    }

    //Add a PowerShell cmdlet parameter that requires its input type in quotation marks
    public PSCommandHandler AddParameter(string name, object value)
    {
        // Null and empty-string values are dropped, so optional arguments can be passed without
        // checking them first.
        if (value == null)
        {
            return this;
        }

        if (value is string text && string.IsNullOrEmpty(text))
        {
            return this;
        }

        // Each parameter attaches to the most recently added command in the pipeline.
        _commands[^1].Parameters.Add(new CommandParameter(name, value));
        return this;
    }

    public PSCommandHandler AddCommand(string command)
    {
        _commands.Add(new Command(command));
        return this;
    }

    public void ApplyTo(PowerShell powerShell)
    {
        // The text is added as one script that PowerShell parses again, so the escaping in
        // ToString decides how each value arrives.
        powerShell.AddScript(ToString());
    }

    public void AddExecutionPolicy(string policy)
    {
        this._setupCommands.Add(new Command($"Set-Executionpolicy -ExecutionPolicy {policy} | Out-Null", true));
    }

    public void AddModuleImport(string modulePath)
    {
        this._setupCommands.Add(new Command($"Import-Module '{EscapeSingleQuoted(modulePath)}' | Out-Null", true));
    }

    public void AddCredential(string user, string pass)
    {
        // Single quotes in the user and password are doubled, which is how a PowerShell
        // single-quoted string holds a quote.
        this._setupCommands.Add(new Command(@$"$psCredential = New-Object System.Management.Automation.PSCredential ('{EscapeSingleQuoted(user)}', (ConvertTo-SecureString '{EscapeSingleQuoted(pass)}' -AsPlainText -Force))", true));
    }

    public override string ToString()
    {
        var result = new StringBuilder();

        var firstIteration = true;

        foreach (var setupCommand in this._setupCommands)
        {
            result.Append(setupCommand.CommandText);
            result.Append(";");
        }

        foreach (var command in _commands)
        {
            // In powershell, after a command, a pipe can be used to send the output of the previous command into the next command
            if (!firstIteration)
            {
                result.Append(" | ");
            }

            result.Append(command.CommandText);

            foreach (var param in command.Parameters)
            {
                // if value is boolean, the switch is only added when present
                if (param.Value is bool isPresent)
                {
                    if (isPresent)
                    {
                        // For switch present, we don't need to specify a value
                        result.AppendFormat(" -{0}", param.Name);
                    }
                }
                else if (param.Value is string scriptBlock && scriptBlock.StartsWith("$_."))
                {
                    // For example, the value "$_.Name -eq 'x'" for FilterScript renders as "
                    // -FilterScript { $_.Name -eq 'x' }".
                    result.AppendFormat(" -{0} {{ {1} }}", param.Name, scriptBlock);
                }
                else if (param.Value is string variable && variable.StartsWith("$"))
                {
                    // Other strings that start with $ pass unquoted so PowerShell reads them as
                    // variables, such as $psCredential.
                    result.AppendFormat(" -{0} {1}", param.Name, variable);
                }
                else
                {
                    // Non-string values are quoted as well, so 5 becomes "5".
                    result.AppendFormat(" -{0} \"{1}\"", param.Name, param.Value is string text ? EscapeDoubleQuoted(text) : param.Value);
                }
            }

            firstIteration = false;
        }
        return result.ToString();
    }

    private static string? EscapeSingleQuoted(string? value)
    {
        return value?.Replace("'", "''");
    }

    private static string EscapeDoubleQuoted(string value)
    {
        // Backticks are doubled first, because doing it later would also double the backticks
        // added for quotes and dollar signs. For example, a"$b becomes a`"`$b.
        return value.Replace("`", "``").Replace("\"", "`\"").Replace("$", "`$");
    }
}
