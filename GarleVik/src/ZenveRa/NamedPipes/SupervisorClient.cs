using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using GarleVik.Log;
using GarleVik.Utils;
using GarleVik.zmq;
using Newtonsoft.Json;

namespace ZenveRa.NamedPipes
{
    /// <summary>
    /// Owns the server end of a per-user named pipe and keeps the latest message of each type in a
    /// static map read through getData.
    /// </summary>
    public class SupervisorClient : IDisposable
    {
        private readonly object _guard = new object();
        private readonly ILogger _logger;
        private readonly string _pipeName;
        private NamedPipeServerStream _pipe;

        /// <summary>
        /// Static and shared by all instances; the reader thread and getData take its lock.
        /// </summary>
        private static Dictionary<PipeOutputMessageType, MessagePipeSupervisor> data = new Dictionary<PipeOutputMessageType, MessagePipeSupervisor>();

        public SupervisorClient(ILogger logger)
        {
            _logger = logger;
            // The pipe name is derived from a hash of domain and user name, so each Windows user
            // gets a separate pipe.
            var sha256Hash = StringUtils.Sha256Hash(Environment.UserDomainName + "\\" + Environment.UserName);
            _pipeName = $"supervisor_{sha256Hash}";
            // Connect blocks until a client attaches, so the constructor does not return before
            // the supervisor connects.
            Connect();
        }

        public void InitNamedPipe()
        {
            // The argument 5 is the maximum number of server instances allowed for this pipe name.
            _pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 5);
        }

        public void InitCollecting()
        {
            // The reader loop never ends on its own; it stops only when Connect fails. Its thread is
            // a background one, so it doesn't keep the process alive.
            var thread = new Thread(readData) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            // The pipe is closed only while connected; a pipe still waiting for a client is left
            // open.
            if (_pipe?.IsConnected == true)
            {
                _pipe.Close();
                _pipe.Dispose();
            }
        }

        /// <summary>
        /// Single read of up to 2048 bytes with no framing, so a longer message comes back split
        /// across calls.
        /// </summary>
        public string read()
        {
            if (!(_pipe?.IsConnected == true || Connect()))
                return null;

            var buffer = new byte[2048];
            var numBytes = _pipe.Read(buffer, 0, buffer.Length);
            return Encoding.UTF8.GetString(buffer, 0, numBytes);
        }

        public void readData()
        {
            var builder = new StringBuilder();
            var decoder = Encoding.UTF8.GetDecoder();
            int depth = 0;
            bool inString = false, escaped = false;
            // The lock is taken again on each pass, so getData and other callers can interleave
            // between reads.
            while (true)
                lock (_guard)
                {
                    if (!(_pipe?.IsConnected == true || Connect()))
                        break;

                    var buffer = new byte[1024];
                    var numBytes = _pipe.Read(buffer, 0, buffer.Length);
                    // One decoder for the stream, so a multi-byte UTF-8 character split across two
                    // reads is rebuilt.
                    var chars = new char[decoder.GetCharCount(buffer, 0, numBytes)];
                    decoder.GetChars(buffer, 0, numBytes, chars, 0);

                    // A message is a JSON object: it ends where its outer brace closes, however the
                    // reads split or join the messages; braces inside strings don't count.
                    foreach (var c in chars)
                    {
                        builder.Append(c);
                        if (escaped || inString && c == '\\')
                            escaped = !escaped;
                        else if (c == '"')
                            inString = !inString;
                        else if (!inString && (c == '{' || c == '}'))
                            depth += c == '{' ? 1 : -1;
                        if (inString || c != '}' || depth != 0)
                            continue;

                        try
                        {
                            var pipeMessage = JsonConvert.DeserializeObject<MessagePipeSupervisor>(builder.ToString());

                            // Only the newest message of each type is kept; an older unread one is
                            // replaced. getData takes from another thread.
                            lock (data)
                            {
                                if (data.ContainsKey(pipeMessage.MessageType))
                                    data.Remove(pipeMessage.MessageType);

                                data.Add(pipeMessage.MessageType, pipeMessage);
                            }
                        }
                        catch (Exception)
                        {
                            _logger.Error($"Cant process msg : {builder}");
                        }
                        finally
                        {
                            // The buffer is reset on success and on failure, so a bad message never
                            // leaks into the next one.
                            builder = new StringBuilder();
                            Thread.Sleep(1);
                        }
                    }
                }
        }

        /// <summary>
        /// Returns the stored message for the type and removes it, so a second call returns null
        /// until a new message arrives.
        /// </summary>
        public static MessagePipeSupervisor getData(PipeOutputMessageType messageType)
        {
            MessagePipeSupervisor output = null;
            lock (data)
            {
                if (data.ContainsKey(messageType))
                {
                    var row = data[messageType];
                    data.Remove(messageType);
                    output = row;
                }
            }

            return output;
        }

        /// <summary>
        /// Creates the pipe on first use after a 5 second wait, then blocks until a client
        /// connects. Returns false only on an error other than IOException.
        /// </summary>
        private bool Connect()
        {
            if (_pipe == null)
            {
                Thread.Sleep(5000);
                _logger.Info("Create named pipe: " + _pipeName);
                InitNamedPipe();
            }

            try
            {
                for (;;)
                    try
                    {
                        _pipe.WaitForConnection();
                        _logger.Info("Pipe Connected: " + _pipeName);
                        break;
                    }
                    catch (System.IO.IOException)
                    {
                        // On IOException the pipe is disconnected and the wait is retried every 2
                        // seconds with no upper limit.
                        Thread.Sleep(2000);
                        _pipe.Disconnect();
                    }

                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"Couldn't connect to Pipe {e}");
                return false;
            }
        }
    }
}
