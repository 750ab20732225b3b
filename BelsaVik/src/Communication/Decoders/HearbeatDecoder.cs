/*
 * Turns a heartbeat message holding Unix epoch seconds into a UTC DateTime, stores it in the
 * shared HearbeatProvider and logs it at debug level with the process name.
 */
using System.Globalization;
using GarleVik.Log;
using BelsaVik.Package;

namespace BelsaVik.Communication.Decoders;

public class HearbeatDecoder : IMessageDecoder
{
    private readonly ILogger _logger;
    private readonly string _processName;
    private readonly HearbeatProvider _hearbeatProvider;

    public HearbeatDecoder(ILogger logger, string processName, HearbeatProvider hearbeatProvider)
    {
        _logger = logger;
        _processName = processName;
        _hearbeatProvider = hearbeatProvider;
    }

    public void Decode(string message)
    {
        // The text is parsed as an invariant-culture double, so "1700000000.9" parses the same in
        // any locale; the cast to long then truncates it to 1700000000 seconds. Non-numeric text
        // throws out of Decode.
        var timestamp = EpochToDateTime((long)Convert.ToDouble(message, CultureInfo.InvariantCulture));
        _hearbeatProvider.Set(timestamp);
        _logger.Debug($"Got heartbeat from {_processName}, timestamp: {timestamp}, message: {message}");
    }

    private DateTime EpochToDateTime(long epoch)
    {
        return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds( epoch );
    }
}
