/*
 * Publisher is built from a listener/publisher configuration and a logger, and offers a protected
 * Send for derived classes plus Dispose.
 */
using System;
using GarleVik.Configuration;
using GarleVik.Log;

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
