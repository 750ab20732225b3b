/*
 * Writes text lines to a GUI client over a named pipe. The pipe name comes from a SHA-256 hash of
 * the domain and user name, so each user gets a distinct pipe. Send creates the server pipe lazily
 * and blocks until a client connects. It then writes one line and flushes, and a lock serializes
 * concurrent senders.
 */
using System.IO.Pipes;
using GarleVik.Log;
using GarleVik.Utils;

namespace BelsaVik.Communication.NamedPipes;

public class GuiServer
{
    private readonly ILogger _logger;
    private readonly string _pipeName;
    private readonly object _guard = new object();
    private NamedPipeServerStream _pipe;

    public GuiServer(ILogger logger)
    {
        this._logger = logger;
        var sha256Hash = StringUtils.Sha256Hash(Environment.UserDomainName + @"\" + Environment.UserName);
        _pipeName = "Gui_" + sha256Hash;
    }

    public void Send(string data)
    {
        lock (_guard)
        {
            // With no connected client, Connect blocks here while holding the lock, so other
            // senders wait too. If it returns false, the data is dropped.
            if (_pipe is not { IsConnected: true } && !Connect()) return;

            var sw = new StreamWriter(_pipe);
            sw.WriteLine(data);
            sw.Flush();
        }
    }

    public void Dispose()
    {
        if (_pipe is { IsConnected: true })
        {
            _pipe.Close();
            _pipe.Dispose();
        }
    }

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
            {
                try
                {
                    _pipe.WaitForConnection();
                    break;
                }
                catch (IOException)
                {
                    // After an IOException from WaitForConnection, it waits 2 seconds, disconnects
                    // and retries. It loops until a client connects or another exception type ends
                    // it.
                    Thread.Sleep(2000);
                    _pipe.Disconnect();
                }
            }

            return true;
        }
        catch (Exception e)
        {
            _logger.Error($"Couldn't connect to Pipe {e}");
            return false;
        }
    }

    private void InitNamedPipe()
    {
        // Allows up to 5 server instances with this pipe name.
        _pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 5);
    }
}
