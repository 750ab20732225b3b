using GarleVik.Log;
using GarleVik.Utils;
using GarleVik.zmq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace ZenveRa.NamedPipes
{
    /// <summary>
    /// Hosts the per-user supervisor pipe and keeps the latest message of each type in a
    /// process-wide dictionary that getData drains.
    /// </summary>
    public class SupervisorClient : IDisposable
    {
        readonly private ILogger _logger;
        /// <summary>
        /// Static, so every instance shares one slot per message type and a newer message replaces
        /// the older one.
        /// </summary>
        private static Dictionary<PipeOutputMessageType, MessagePipeSupervisor> data = new Dictionary<PipeOutputMessageType, MessagePipeSupervisor>();

        //Content part of namedPipe
        private string _pipeName;

        private NamedPipeServerStream _pipe;

        private readonly Object _guard = new object();


        public SupervisorClient(ILogger logger)
        {
            this._logger = logger;

            string username = Environment.UserDomainName + @"\" + Environment.UserName;
            _pipeName = "supervisor_" + StringUtils.Sha256Hash(username);
            // Connect blocks in WaitForConnection, so constructing this object does not return
            // until a client attaches.
            Connect();
        }

        /// <summary>
        /// Init the namedPipe
        /// </summary>
        public void InitNamedPipe()
        {
            // Server side of the pipe, allowing up to 5 server instances under the same name.
            _pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 5 );
        }

        public void InitCollecting()
        {
            // readData loops without end, so it runs on its own thread, a background one so that it
            // doesn't keep the process alive.
            Thread thread = new Thread(readData) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            // The pipe is closed and disposed only while connected; a created pipe that was never
            // connected is left as it is.
            if (_pipe?.IsConnected ?? false)
            {
                //Close pipe
                _pipe.Close();

                //Free the Object
                _pipe.Dispose();
            }
        }

        public String read()
        {
            // Reconnects first when there is no pipe or it has dropped; null means the connect
            // attempt failed.
            if ((!_pipe?.IsConnected ?? true) && !Connect())
            {
                return null;
            }

            //Buffer where byte are append
            byte[] buf = new byte[2048];
            //Read buffer
            int bytesRead = _pipe.Read(buf, 0, buf.Length);
            // Get the real string from the bytes
            return Encoding.UTF8.GetString(buf, 0, bytesRead);
        }

        /// <summary>
        /// Read message from supervisor
        /// </summary>
        public void readData()
        {
            StringBuilder messageBuilder = new StringBuilder();
            Decoder decoder = Encoding.UTF8.GetDecoder();
            int depth = 0;
            bool inString = false, escaped = false;


            while (true)
            {
                lock (_guard)
                {
                    if ((!_pipe?.IsConnected ?? true) && !Connect())
                    {
                        break;
                    }
                    byte[] buf = new byte[1024];
                    int bytesRead = _pipe.Read(buf, 0, buf.Length);
                    // One decoder for the stream, so a multi-byte UTF-8 character split across two
                    // reads is rebuilt.
                    char[] chars = new char[decoder.GetCharCount(buf, 0, bytesRead)];
                    decoder.GetChars(buf, 0, bytesRead, chars, 0);
                    // A message is a JSON object: it ends where its outer brace closes, however the
                    // reads split or join the messages; braces inside strings don't count.
                    foreach (char c in chars)
                    {
                        messageBuilder.Append(c);
                        if (escaped || inString && c == '\\')
                            escaped = !escaped;
                        else if (c == '"')
                            inString = !inString;
                        else if (!inString && (c == '{' || c == '}'))
                            depth += c == '{' ? 1 : -1;
                        if (inString || c != '}' || depth != 0)
                        {
                            continue;
                        }
                        try
                        {
                            var temp = JsonConvert.DeserializeObject<MessagePipeSupervisor>(messageBuilder.ToString());
                            // Remove then Add keeps only the newest message per type; Add alone
                            // would throw on a duplicate key. getData takes from another thread.
                            lock (data)
                            {
                                if (data.ContainsKey(temp.MessageType))
                                {
                                    data.Remove(temp.MessageType);
                                }
                                data.Add(temp.MessageType, temp);
                            }
                        }
                        catch (Exception e)
                        {
                            // A message that fails to parse is logged and dropped; the finally
                            // block still resets the buffer for the next message.
                            _logger.Error($"Cant process msg : {messageBuilder}");
                        }
                        finally
                        {
                            messageBuilder = new StringBuilder();
                            Thread.Sleep(1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Take-once read: a stored message is removed when returned, so a second call for the same
        /// type gives null until a new one arrives.
        /// </summary>
        public static MessagePipeSupervisor getData(PipeOutputMessageType messageType)
        {
            MessagePipeSupervisor result = null;
            lock (data)
            {
                if (data.ContainsKey(messageType))
                {
                    var temp =  data[messageType];
                    data.Remove(messageType);
                    result = temp;
                }
            }
            return result;
        }

        /// <summary>
        /// Connect to the namedpipe
        /// </summary>
        /// <returns>if connection are affected</returns>
        private bool Connect()
        {
            // The first connect waits 5 s before creating the pipe.
            if (_pipe == null)
            {
                Thread.Sleep(5000);
                _logger.Info($"Create named pipe: " + _pipeName);
                InitNamedPipe();
            }
            try
            {
                while (true)
                {
                    try
                    {
                        _pipe.WaitForConnection();

                        _logger.Info("Pipe Connected: " + _pipeName);

                        break;

                    }
                    catch (IOException)
                    {
                        // On an IOException the pipe is disconnected after 2 s and the wait is
                        // retried; any other exception ends the attempt with false.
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
    }
}
