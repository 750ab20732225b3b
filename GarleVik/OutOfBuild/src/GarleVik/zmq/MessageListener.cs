/*
 * Polls the shared supervisor pipe for messages of one type and passes each content string to a
 * callback until stopped. The client comes from PipeCoreProvider, so all listeners share one
 * instance. WaitForMessages blocks its thread, and Terminate, called from another thread, ends the
 * loop after the current pass.
 */
using GarleVik.Configuration;
using GarleVik.Log;
using GarleVik.Network;
using GarleVik.Utils;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace GarleVik.zmq
{
    public class MessageListener : IDisposable
    {
        private readonly ILogger _log;
        private readonly PipeOutputMessageType _messageType;
        private ZenveRa.NamedPipes.SupervisorClient _client;
        /// <summary>
        /// Static, so InitCollecting runs once per process rather than once per listener.
        /// </summary>
        private static bool init = true;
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
                    var message = ZenveRa.NamedPipes.SupervisorClient.getData(_messageType);

                    if (message != null)
                    {
                        // The callback runs before the trace log. An IOException from the read or
                        // the callback is logged and the loop continues; any other exception
                        // leaves WaitForMessages.
                        onMessage(message.Content);
                        if (trace)
                            _log.Debug($"Handle message: [message = {message.Content}]");
                    }
                }
                catch (IOException e)
                {
                    _log.Error($"Exception: {e.Message}");
                }

                // Pauses 1 ms between polls so an empty pipe does not spin the thread.
                Thread.Sleep(1);
            }
            _log.Debug($"Message listener terminated: [messageType = {_messageType}");
        }

        public void Terminate()
        {
            _active = false;
        }

        public void Dispose()
        {
        }
    }
}
