/*
 * Watches another process through a named pipe tied to the current user. The constructor starts a
 * background thread that waits for a client and reads about one line every six seconds: a line
 * containing "Recording" switches a recording flag, and any other line is a heartbeat time in Unix
 * seconds. IsProcessAlive judges that time against a five-minute window. The heartbeat time starts
 * 55 minutes ahead, and Started sets it there again, so the watched process has a grace period
 * before its first heartbeat is due.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using GarleVik.Log;
using GarleVik.Utils;
using BelsaVik.Status;

namespace BelsaVik.Communication.NamedPipes;

public class HeartbeatServer : IDisposable
{
    private readonly ILogger _logger;
    private readonly string _pipeName;
    private readonly int _initialHeartbeatMinutes = 55;
    private bool _alive = true;
    private NamedPipeServerStream _pipe;
    private string _processName;
    private bool _recordingOn;
    private DateTime _lastTimeStamp;
    private Thread _readingThread;
    private event EventHandler<StatusNotification> StatusNotify;

    public HeartbeatServer(ILogger logger, string processName)
    {
        _logger = logger;
        var userHash = StringUtils.Sha256Hash(Environment.UserDomainName + "\\" + Environment.UserName);
        _pipeName = "heartbeat" + processName + "_" + userHash;
        _lastTimeStamp = DateTime.UtcNow.AddMinutes(_initialHeartbeatMinutes);
        _processName = processName;
        _logger.Info("Starting heartbeat" + processName);
        StartReading();
    }

    public void StartReading()
    {
        //Start name pipe heartbeat
        _readingThread = new Thread(Read);
        _readingThread.IsBackground = true;
        _readingThread.Start();
    }

    public string GetKillInfo()
    {
        return $"No Hearbeat from ProcessName: {_processName}, last heartbeat TimeStamp: {_lastTimeStamp}, Time now: {DateTime.UtcNow}";
    }

    private void Read()
    {
        StreamReader sr = null;

        while (true)
        {
            try
            {
                _logger.Info($"From {_processName}, isConnected: {_pipe?.IsConnected}");
                if (_pipe?.IsConnected != true)
                    if (!Connect()) continue;

                // leaveOpen is true, so disposing the reader after an error leaves the pipe open;
                // the reader is built once and reused for each line until an error discards it.
                if (sr == null) sr = new StreamReader(_pipe, Encoding.UTF8, true, 1024, true);

                var input = sr.ReadLine();
                if (!string.IsNullOrEmpty(input))
                {
                    // Matching is by substring: "Recording start" sets the flag, "Recording stop"
                    // clears it, and a Recording line with neither word changes nothing.
                    if (input.Contains("Recording"))
                    {
                        if (input.Contains("start"))
                            _recordingOn = true;
                        else if (input.Contains("stop"))
                            _recordingOn = false;
                    }
                    else
                    {
                        // The text is parsed as an invariant-culture double and truncated, so
                        // "1700000000.9" becomes 1700000000 seconds; non-numeric text throws and
                        // lands in the catch below.
                        _lastTimeStamp = EpochToDateTime((long)Convert.ToDouble(input, CultureInfo.InvariantCulture));
                        _logger.Debug($"Got heartbeat from {_processName}, timestamp: {_lastTimeStamp}, message: {input}");
                    }
                }
            }
            catch (Exception e)
            {
                // Exception when process closed.
                sr?.Close();
                sr?.Dispose();
                sr = null;
                _logger.Error("Error when trying to read heartbeat from " + _processName + " pipe, message: " +
                              e.Message);
            }

            // Runs after every pass, successful or not, so at most one line is read per six
            // seconds.
            Thread.Sleep(6000);
        }
    }

    public void Dispose()
    {
        if (_pipe?.IsConnected == true)
        {
            _pipe.Close();
            _pipe.Dispose();
        }
    }

    /// <summary>
    /// Returns false only on the second of two consecutive stale checks. With _alive true, a first
    /// stale check sets _alive false and still returns true; the next stale check resets _alive to
    /// true and returns false, so the cycle starts over. A fresh check sets _alive true.
    /// </summary>
    public bool IsProcessAlive()
    {
        var aliveCheck = _lastTimeStamp > DateTime.UtcNow.AddMinutes(-5);
        if (!aliveCheck && !_alive)
        {
            _alive = true;
            return false;
        }

        if (!aliveCheck && _alive)
            _alive = false;
        else
            _alive = true;
      
        return true;
    }

    private DateTime GetLastHeartbeat()
    {
        return _lastTimeStamp;
    }

    public void Started()
    {
        _lastTimeStamp = DateTime.UtcNow.AddMinutes(_initialHeartbeatMinutes);
    }

    /// <summary>
    /// Creates the pipe on first use, then blocks until a client connects. An IOException sleeps
    /// two seconds, disconnects and waits again. Any other exception sleeps two seconds and returns
    /// false, so Read retries.
    /// </summary>
    private bool Connect()
    {
        if (_pipe == null)
        {
            _logger.Info("Create named pipe: " + _pipeName);
            InitNamedPipe();
        }

        try
        {
            while (true)
                try
                {
                    _pipe.WaitForConnection();
                    break;
                }
                catch (IOException)
                {
                    // Exception when process closed.
                    Thread.Sleep(2000);
                    _pipe?.Disconnect();
                }

            return true;
        }
        catch (Exception e)
        {
            Thread.Sleep(2000);
            _logger.Error($"Couldn't connect to Pipe {e}");
            return false;
        }
    }

    private void InitNamedPipe()
    {
        _pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut);
    }

    private DateTime EpochToDateTime(long epoch)
    {
        return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(epoch);
    }

    public bool IsRecordingOn()
    {
        return _recordingOn;
    }
}
