/*
 * Runs the same per-user named-pipe reading loop as the heartbeat server but hands every non-empty
 * line to an IMessageDecoder instead of interpreting it. The constructor starts a background
 * reader thread that creates the pipe lazily, waits for a client, and reads a line about every six
 * seconds. Any exception, from the stream or the decoder, discards the reader, and the loop
 * carries on.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using GarleVik.Log;
using GarleVik.Utils;
using BelsaVik.Communication.Decoders;

namespace BelsaVik.Communication.NamedPipes;

public class NamedPipeStatusServer : IDisposable
{
    private readonly ILogger _logger;
    private readonly IMessageDecoder _decoder;
    private readonly string _pipeName;
    private NamedPipeServerStream _pipe;
    private Thread _readingThread;
  
    public NamedPipeStatusServer(ILogger logger, string pipeName, IMessageDecoder decoder)
    {
        _logger = logger;
        var userHash = StringUtils.Sha256Hash(Environment.UserDomainName + "\\" + Environment.UserName);
        _pipeName = pipeName+"_"+userHash;
        _decoder = decoder;
        _logger.Info("Starting " + _pipeName);
        StartReading();
    }

    public void StartReading()
    {
        //Start name pipe heartbeat
        _readingThread = new Thread(Read);
        _readingThread.IsBackground = true;
        _readingThread.Start();
    }

    private void Read()
    {
        StreamReader sr = null;

        while (true)
        {
            try
            {
                _logger.Info($"From {_pipeName}, isConnected: {_pipe?.IsConnected}");
                if (_pipe?.IsConnected != true)
                    if (!Connect()) continue;

                if (sr == null) sr = new StreamReader(_pipe, Encoding.UTF8, true, 1024, true);

                var input = sr.ReadLine();
                if (!string.IsNullOrEmpty(input))
                {
                    // A decoder exception is caught below like a read failure: the reader is
                    // rebuilt on the next pass while the pipe itself stays open.
                    _decoder.Decode(input);
                    _logger.Debug("Got heartbeat from " + _pipeName + ", message: " + input);
                }
            }
            catch (Exception e)
            {
                // Exception when process closed.
                sr?.Close();
                sr?.Dispose();
                sr = null;
                _logger.Error("Error when trying to read heartbeat from " + _pipeName + " pipe, message: " +
                              e.Message);
            }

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
    /// Blocks the reader thread until a client connects. After an IOException it waits two seconds,
    /// disconnects and retries; after any other error it returns false.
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
}
