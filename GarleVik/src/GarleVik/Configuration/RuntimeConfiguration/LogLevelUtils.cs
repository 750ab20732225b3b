using Serilog.Events;

namespace GarleVik.Configuration.RuntimeConfiguration;

/// <summary>
/// Values outside the four known levels map to the error level.
/// </summary>
public static class LogLevelUtils
{
    public static string ToString(LogLevel level)
    {
        return level switch
        {
            LogLevel.Debug => "DEBUG",
            LogLevel.Info => "INFO",
            LogLevel.Warn => "WARN",
            LogLevel.Error => "ERROR",
            _ => "ERROR"
        };
    }
    
    public static LogEventLevel ToSerilogLevel(LogLevel level)
    {
        return level switch
        {
            LogLevel.Debug => LogEventLevel.Debug,
            LogLevel.Info => LogEventLevel.Information,
            LogLevel.Warn => LogEventLevel.Warning,
            LogLevel.Error => LogEventLevel.Error,
            _ => LogEventLevel.Error
        };
    }
}
