/*
 * Polls the supervisor pipe for messages of one PipeOutputMessageType and passes each content
 * string to a callback. All listeners share one SupervisorClient, created lazily by
 * PipeCoreProvider. The static init flag makes only the first listener in the process call
 * InitCollecting. WaitForMessages blocks its thread until another thread calls Terminate.
 */
using System;
using System.Threading;
using GarleVik.Log;
using ZenveRa.NamedPipes;
using System.IO;

namespace GarleVik.zmq
{
    public class MessageListener : IDisposable
    {
        /// <summary>
        /// Static, so collection is initialized once per process rather than once per listener.
        /// </summary>
        private static bool init = true;
        private readonly ILogger _log;
        private readonly PipeOutputMessageType _messageType;
        private SupervisorClient _client;
        private bool _active = true;
        
        public MessageListener(PipeOutputMessageType type, ILogger log)
        {
            _messageType = type;
            _log = log;
            _client = PipeCoreProvider.supervisorPipe(_log);
        }

        public void WaitForMessages(OnMessage onMessage, bool trace = true)
        {
            _log.Debug($"Message listener started: [messageType = {_messageType}]");
            while (_active)
            {
                try
                {
                    if (init)
                    {
                        _client.InitCollecting();
                        init = false;
                    }
                    // A null result means nothing is pending; the loop sleeps about 1 ms and polls
                    // again.
                    MessagePipeSupervisor notification = SupervisorClient.getData(_messageType);
                    if (notification != null) { 
                        onMessage(notification.Content);
                        if (trace) { 
                            _log.Debug($"Handle message: [message = {notification.Content}]");
                        }
                    }
                }
                catch (IOException ioException)
                {
                    // Only IOException is caught, after which the loop continues; any other
                    // exception leaves WaitForMessages.
                    _log.Error($"Exception: {ioException.Message}");
                }
                Thread.Sleep(1);
            }
            _log.Debug($"Message listener terminated: [messageType = {_messageType}");
        }

        public void Terminate()
        {
            // The loop sees this at its next check, after the current poll has finished.
            _active = false;
        }
        public void Dispose() { 
        
        }
    }

    public class MessagePipeSupervisor
    {
        PipeOutputMessageType messageType;
        string content;

        public string Content { get { return content; } set { content = value; } }

        public PipeOutputMessageType MessageType { get { return messageType; } set { messageType = value; } }
    }

    public class PipeCoreProvider
    {
        private static readonly object _guard = new Object();
        private static SupervisorClient _supervisorClient;

        public static SupervisorClient supervisorPipe (ILogger logger) {

            lock (_guard)
            {
                // The first caller's logger is the one the shared client keeps.
                if (_supervisorClient == null) {
                    _supervisorClient = new SupervisorClient(logger);
                }
            }
            return _supervisorClient;
        }
    }


}
