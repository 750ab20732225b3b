/*
 * Implements ILogger on top of the process-wide static Serilog logger. ConfigureLogger must run
 * first: it builds the file pipeline with CustomFormatter and creates the level switch that
 * SetLogLevel later changes. Calling SetLogLevel earlier finds a null switch. Each Info, Error and
 * Debug call attaches the caller's member name, file name and line number as context properties,
 * which CustomFormatter prints between angle brackets.
 */
using System.IO;
using GarleVik.Configuration.RuntimeConfiguration;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace GarleVik.Log
{
    public class PelvatorMainLogger : ILogger
    {
        /// <summary>
        /// About 10 MB per file. Reaching it rolls to a new file even within the same day, and at
        /// most 30 files are kept.
        /// </summary>
        private const int MaxFileSizeBytes = 10000000;
        private const int MaxRetainedLogFilesCount = 30;
        private static string _outFile;
        private static LoggingLevelSwitch _logLevel;

        public static void ConfigureLogger(string output)
        {
            _outFile = output;
            _logLevel = new LoggingLevelSwitch(LogEventLevel.Information);
            // The Information value passed to the constructor is overridden at once, so logging
            // starts at Debug.
            _logLevel.MinimumLevel = LogEventLevel.Debug;

            Serilog.Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(_logLevel)
                .WriteTo.File(new CustomFormatter(), _outFile, LogEventLevel.Verbose, MaxFileSizeBytes,
                    shared: true, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, retainedFileCountLimit: MaxRetainedLogFilesCount)
                .Enrich.WithThreadId()
                .Enrich.FromLogContext()
                .CreateLogger();
        }

        public static void SetLogLevel(LogLevel value)
        {
            _logLevel.MinimumLevel = LogLevelUtils.ToSerilogLevel(value);
        }

        public void Info(string msg,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            GetLogger().ForContext("MemberName", memberName, false)
                .ForContext("FilePath", Path.GetFileName(sourceFilePath), false)
                .ForContext("LineNumber", sourceLineNumber, false).Information(msg);
        }

        public void Error(string msg,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            GetLogger().ForContext("MemberName", memberName, false)
                .ForContext("FilePath", Path.GetFileName(sourceFilePath), false)
                .ForContext("LineNumber", sourceLineNumber, false).Error(msg);
        }

        public void Debug(string msg,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            GetLogger().ForContext("MemberName", memberName, false)
                .ForContext("FilePath", Path.GetFileName(sourceFilePath), false)
                .ForContext("LineNumber", sourceLineNumber, false).Debug(msg);
        }

        private static Serilog.ILogger GetLogger()
        {
            // Read on every call, so instances created before ConfigureLogger still use the
            // pipeline configured later.
            return Serilog.Log.Logger;
        }
    }
}
