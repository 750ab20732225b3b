/*
 * Runs a background thread that waits for a client on a per-user named pipe, gathers the bytes it
 * sends into one UTF-8 text message, parses that text as JSON into a Configuration and writes the
 * result to standard output in the framed form the browser reads. The constructor starts the
 * thread at once, and the thread keeps looping for the life of the process. A read shorter than
 * the 1024-byte buffer marks the end of a message. Config exposes the last configuration that
 * parsed, and each parsed message replaces it.
 */
namespace ObveLix;

using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using GarleVik.Log;

using GarleVik.Utils;


using System.Text;
using Newtonsoft.Json.Linq;
using PelvatorNativeMessagingHost;
using Newtonsoft.Json;
using ILogger = GarleVik.Log.ILogger;

public class ConfigurationServer : IDisposable
{
    private readonly ILogger? _logger;
    private readonly string _pipeName;
    private NamedPipeServerStream? _pipe;
    private Configuration? _config;
    private Thread? _readingThread;

    public Configuration? Config => _config;


    public ConfigurationServer(ILogger logger, string name)
    {
        _logger = logger;
        var hash = StringUtils.Sha256Hash(Environment.UserDomainName + "\\" + Environment.UserName);
        _pipeName = name + hash;
        _logger.Info("Starting configuration server");
        StartReading();
    }

    private void StartReading()
    {
        // A background thread does not keep the process alive once the foreground work ends.
        _readingThread = new Thread(Read)
        {
            IsBackground = true
        };
        _readingThread.Start();
    }

    private void Read()
    {
        var message = new StringBuilder();
        var decoder = Encoding.UTF8.GetDecoder();
        while (true)
        {
            // A null pipe counts as disconnected, so the first pass creates the pipe and waits for
            // a client.
            if (_pipe?.IsConnected != true)
            {
                _logger?.Debug("Pipe disconnected");
                var connected = Connect();
                // Connect has already slept two seconds before returning false, so retrying here
                // does not spin.
                if (!connected)
                    continue;
            }

            var readBuffer = new byte[1024];
            // A full 1024-byte read is treated as part of a longer message. For example, 2500
            // bytes arriving as 1024, 1024 and 452 are appended in three passes and parsed after
            // the third.
            var amountRead = _pipe?.Read(readBuffer, 0, readBuffer.Length) ?? 0;
            // Sized for the most characters a full buffer could decode to, so GetChars cannot
            // overflow the array.
            var chars = new char[Encoding.UTF8.GetMaxCharCount(readBuffer.Length)];
            // The decoder keeps the first bytes of a character split between two reads for the
            // next one; the read that ends a message flushes it.
            var content = new string(chars, 0, decoder.GetChars(readBuffer, 0, amountRead, chars, 0, amountRead != 1024));
            if (amountRead == 1024) message.Append(content);
            else
            {
                message.Append(content);


                try
                {
                    _config = JsonConvert.DeserializeObject<Configuration>(message.ToString());
                    // The parsed configuration is echoed back to the browser as its JObject form.
                    if (_config != null) SendMessage(_config.GetJObject());
                }
                catch (Exception exception)
                {
                    _logger.Error($"Cant process msg : {message}");
                }
                finally
                {
                    // Resetting in finally means text from a failed message never becomes the
                    // start of the next one.
                    message = new StringBuilder();
                    Thread.Sleep(1);
                }
            }
        }
    }


    public void Dispose()
    {
        if (_pipe?.IsConnected == true)
        {
            _pipe?.Close();
            _pipe?.Dispose();
        }
    }


    /// <summary>
    /// Creates the pipe on first use, then blocks until a client connects. An IOException while
    /// waiting leads to a two-second pause and a Disconnect before waiting again. Any other
    /// exception returns false after the same pause.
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
                    _logger.Info(_pipeName + " pipe wait");
                    _pipe.WaitForConnection();
                    _logger.Info(_pipeName + " pipe connected");
                    break; // connection succsed
                }
                catch (IOException exception)
                {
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


    /// <summary>
    /// Uses the native messaging frame: a 4-byte length, lowest byte first, then the UTF-8 JSON.
    /// For example, a 300-byte body (0x12C) is preceded by 0x2C, 0x01, 0x00, 0x00.
    /// </summary>
    public void SendMessage(JObject data)
    {
        _logger!.Debug("Sending Message config to plugin:" + JsonConvert.SerializeObject(data));
        var content = Encoding.UTF8.GetBytes(data.ToString(Formatting.None));

        var stdout = Console.OpenStandardOutput();
        stdout.WriteByte((byte)((content.Length >> 0) & 0xFF));
        stdout.WriteByte((byte)((content.Length >> 8) & 0xFF));
        stdout.WriteByte((byte)((content.Length >> 16) & 0xFF));
        stdout.WriteByte((byte)((content.Length >> 24) & 0xFF));
        stdout.Write(content, 0, content.Length);
        stdout.Flush();
    }

    private void InitNamedPipe()
    {
        // Allows up to five server instances under this name, for both reading and writing.
        _pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 5);
    }
}
