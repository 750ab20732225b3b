using Serilog.Events;
using Serilog.Formatting;
using System;
using System.IO;
using System.Linq;

namespace GarleVik.Log;

public class CustomFormatter : ITextFormatter
{
    public CustomFormatter()
    {
    }

    public void Format(LogEvent logEvent, TextWriter output)
    {
        if (logEvent == null)
        {
            throw new ArgumentNullException(nameof(logEvent));
        }

        if (output == null)
        {
            throw new ArgumentNullException(nameof(output));
        }

        output.Write("[");
        // Millisecond precision with a 24-hour clock, in the timestamp's own offset.
        output.Write(logEvent.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        output.Write("] [");

        // This lookup has no null check, so each event must carry a property whose key contains
        // "ThreadId".
        var threadPropVal = logEvent.Properties.FirstOrDefault(p => p.Key.Contains("ThreadId"));
        output.Write("Thread-");
        output.Write(threadPropVal.Value.ToString());

        output.Write("] [");
        output.Write(ConvertLogLevel(logEvent.Level));

        output.Write("] <");

        // A missing property writes nothing, leaving empty fields such as "<::>".
        output.Write(logEvent.Properties.FirstOrDefault(p => p.Key.Contains("FilePath")).Value?.ToString());
        output.Write(":");
        output.Write(logEvent.Properties.FirstOrDefault(p => p.Key.Contains("MemberName")).Value?.ToString());
        output.Write(":");
        output.Write(logEvent.Properties.FirstOrDefault(p => p.Key.Contains("LineNumber")).Value?.ToString());

        output.Write("> ");

        // Fills the message template's placeholders from the event's properties.
        logEvent.RenderMessage(output);

        output.Write(Environment.NewLine);
    }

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
                // A value outside the named levels keeps its number, e.g. a level cast from 7
                // gives "FATAL-7".
                return "FATAL-" + logLevel.ToString();
        }
    }
}
