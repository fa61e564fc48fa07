/*
 * Builds each entry as one block of text and passes it, with the time it was stamped, to the
 * provider's WriteEntry, which picks the file. Scopes live on the provider's ScopeProvider, so the
 * scopes that BeginScope pushes are the ones Log walks.
 */
using Microsoft.Extensions.Logging;
using System.Text;

namespace Talrenix.FileLogging.LoggingProvider;

/// <summary>
/// Writes one line per entry: time, level, category, the scopes begun around it and the message,
/// followed by the exception when there is one.
/// </summary>
public class FileLogger : ILogger
{
    private readonly FileLoggerProvider _provider;
    private readonly string _categoryName;

    public FileLogger(FileLoggerProvider provider, string categoryName)
    {
        _provider = provider;
        _categoryName = categoryName;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull
    {
        // Disposing the returned handle pops the scope again; the provider is asked on each call
        // because SetScopeProvider can swap in another scope provider after this logger exists.
        return _provider.ScopeProvider.Push(state);
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        // Only None is switched off, so Trace and Debug entries are written as well.
        return logLevel != LogLevel.None;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }

        // One timestamp serves both the printed header and the file name, so an entry close to a
        // rollover lands in the file that matches its printed time.
        var time = DateTime.Now;
        var entry = new StringBuilder($"{time:yyyy-MM-dd HH:mm:ss.fff} [{logLevel}] {_categoryName}: ");
        // Scopes come outermost first, each followed by " => ": scopes "A" then "B" give "A => B
        // => message".
        _provider.ScopeProvider.ForEachScope((scope, builder) => builder.Append(scope).Append(" => "), entry);
        entry.AppendLine(formatter(state, exception));

        if (exception != null)
        {
            // The exception's text starts on the next line, so one entry can span several lines.
            entry.AppendLine(exception.ToString());
        }

        _provider.WriteEntry(time, entry.ToString());
    }
}
