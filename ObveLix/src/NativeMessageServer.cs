/*
 * Forwards messages from the browser to a per-user named pipe. Send strips NUL characters and adds
 * the text to a queue. A timer drains the queue every 100 ms and writes each message followed by a
 * "$*^" separator. The constructor blocks in Connect until a client joins the pipe, and only then
 * starts the timer. The queue is static, so every instance in the process shares it.
 */
namespace ObveLix;

using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using GarleVik.Log;


using System.Collections.Concurrent;


using Timer = System.Threading.Timer;
using GarleVik.Utils;
using PelvatorNativeMessagingHost;
using ILogger = GarleVik.Log.ILogger;

public class NativeMessageServer : IDisposable
{
    private readonly ILogger? _logger;
    private readonly string _pipeName;
    private NamedPipeServerStream? _pipe;
    private Configuration? _config;
    private Timer _timer;
    private Thread? _readingThread;
    /// <summary>
    /// Static, so messages sent through any instance go to whichever instance's timer drains the
    /// queue first.
    /// </summary>
    private static ConcurrentQueue<string> _messageQueue = new ConcurrentQueue<string>();
    private readonly object _processQueueLock = new object();
    
    public Configuration? Config => _config;
    public NativeMessageServer(ILogger logger, string name)
    {
        _logger = logger;
        var hash = StringUtils.Sha256Hash(Environment.UserDomainName + "\\" + Environment.UserName);
        _pipeName = name + hash;


        _logger.Info("Starting native message server");
        Connect();
        StartProcessing();
    }

    public void Send(string data)
    {
        // NUL characters are removed before the message is queued.
        var clearData = data.Replace("\0",string.Empty);
        _messageQueue.Enqueue(clearData);
    }




    public void Dispose()
    {
        if (_pipe?.IsConnected == true)
        {
            _pipe?.Close();
            _pipe?.Dispose();
        }
    }

    public void StartProcessing()
    {
        // A due time of 0 makes the first tick run at once, and later ticks follow every 100 ms.
        _timer = new Timer(ProcessQueue, null, 0, 100);
    }

    private void ProcessQueue(object state)
    {
        // TryEnter makes a tick that overlaps a running one return at once. Ticks therefore do not
        // pile up while a write or a reconnect blocks.
        if (Monitor.TryEnter(_processQueueLock))
        {
            try
            {
                while (!_messageQueue.IsEmpty)
                {
                    if (_messageQueue.TryDequeue(out var msgContent))
                    {
                        if (_pipe?.IsConnected != true)
                        {
                            // Connect blocks inside the lock until a client arrives, and ticks
                            // that fire meanwhile are skipped.
                            var connected = Connect();
                            if (!connected)
                                return;
                        }

                        // The writer is flushed but never disposed, because disposing it would
                        // also close the pipe.
                        StreamWriter writer = new StreamWriter(_pipe);
                        writer.Write(msgContent);
                        // The separator marks where each message ends in the continuous pipe
                        // stream.
                        writer.Write("$*^");
                        writer.Flush();
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends this tick's draining, and messages still in the queue wait
                // for the next tick.
                _logger.Error("mesage publish exception : " + e.Message + " and stack " + e.StackTrace);
            }
            finally
            {
                Monitor.Exit(_processQueueLock);
            }
        }
    }


    /// <summary>
    /// Works like ConfigurationServer's Connect, except that a final failure is not logged.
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
            return false;
        }
    }


    private void InitNamedPipe()
    {
        _pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 5);
    }
}
