using System;
using System.IO;
using Serilog.Events;
using Serilog.Formatting;
using System.Linq;

namespace GarleVik.Log
{
    public class CustomFormatter : ITextFormatter
    {
        public void Format(LogEvent logEvent, TextWriter output)
        {
            if (logEvent == null)
                throw new ArgumentNullException(nameof(logEvent));
            if (output == null)
                throw new ArgumentNullException(nameof(output));

            // Formát: [Date Time] [Thread-X] [LogLevel] <File:Member:Line> message

            // 1. Čas a datum v požadovaném formátu
            output.Write("[");
            output.Write(logEvent.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            output.Write("] [");

            // 2. Thread ID
            var threadId = logEvent.Properties.FirstOrDefault(p => p.Key.Contains("ThreadId")); // Získání ThreadId
            output.Write("Thread-");
            // Unlike the lookups below, this value has no null check. Every event must therefore
            // carry a ThreadId property; without one, the default pair's null Value makes ToString
            // throw.
            output.Write(threadId.Value.ToString());
            output.Write("] [");

            // 3. Úroveň logu (LogLevel)
            output.Write(ConvertLogLevel(logEvent.Level));
            output.Write("] <");

            // 4. Soubor, metoda a řádek (Source Name)
            output.Write(logEvent.Properties.FirstOrDefault(p => p.Key.Contains("FilePath")).Value?.ToString());
            output.Write(":");
            output.Write(logEvent.Properties.FirstOrDefault(p => p.Key.Contains("MemberName")).Value?.ToString());
			output.Write(":");
            output.Write(logEvent.Properties.FirstOrDefault(p => p.Key.Contains("LineNumber")).Value?.ToString());
            output.Write("> ");

            // 5. Zpráva (Message)
            logEvent.RenderMessage(output);

            // Nový řádek pro každou zprávu
            output.Write(Environment.NewLine);
        }

        /// <summary>
        /// Maps Serilog levels to the short names used in the file, for example Verbose to TRACE
        /// and Information to INFO. Any value outside the six named levels is written as FATAL-
        /// followed by its enum text.
        /// </summary>
        private string ConvertLogLevel(LogEventLevel logLevel)
        {
            switch (logLevel)
            {
                case LogEventLevel.Verbose:
                    return "TRACE";
                case LogEventLevel.Debug:
                    return "DEBUG";
                case LogEventLevel.Information:
                    return "INFO";
                case LogEventLevel.Warning:
                    return "WARN";
                case LogEventLevel.Error:
                    return "ERROR";
                case LogEventLevel.Fatal:
                    return "FATAL";
                default:
                    return "FATAL-" + logLevel.ToString();
            }
        }
    }
}
