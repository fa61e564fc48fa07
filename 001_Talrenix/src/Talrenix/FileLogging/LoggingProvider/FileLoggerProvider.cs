using Microsoft.Extensions.Logging;

namespace Talrenix.FileLogging.LoggingProvider;

/// <summary>
/// Appends every log entry to a file in the log folder, starting a new file for each day, hour or
/// minute of the rolling interval.
/// </summary>
public class FileLoggerProvider : ILoggerProvider, ISupportExternalScope
{
    private readonly string _logFolder;
    private readonly string _fileNameDateFormat;
    private readonly object _fileLock = new object();
    internal IExternalScopeProvider ScopeProvider { get; private set; } = new LoggerExternalScopeProvider();

    public FileLoggerProvider(string logFolder, string rollingInterval)
    {
        _logFolder = logFolder;
        Directory.CreateDirectory(logFolder);
        // Any other interval than hour or minute rolls once a day
        _fileNameDateFormat = rollingInterval switch
        {
            "hour" => "yyyyMMddHH",
            "minute" => "yyyyMMddHHmm",
            _ => "yyyyMMdd"
        };
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new FileLogger(this, categoryName);
    }

    public void SetScopeProvider(IExternalScopeProvider scopeProvider)
    {
        ScopeProvider = scopeProvider;
    }

    internal void WriteEntry(DateTime time, string entry)
    {
        lock (_fileLock)
        {
            File.AppendAllText(Path.Combine(_logFolder, $"log_{time.ToString(_fileNameDateFormat)}.txt"), entry);
        }
    }

    public void Dispose()
    {
    }
}
