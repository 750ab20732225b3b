/*
 * Declares a disposable publisher built from a listener-publisher configuration and a logger, with
 * a protected Send for string messages.
 */
using GarleVik.Configuration;
using GarleVik.Log;
using System;

namespace GarleVik.zmq
{
    public class Publisher : IDisposable
    {
        private readonly ILogger _logger;

        public Publisher(IListenerPublisherConfiguration configuration, ILogger logger)
        {
        }        

        public void Dispose()
        {
        }

        protected void Send(string msg)
        {

        }
    }
}
