/*
 * Hands out one lazily created SupervisorClient shared by the whole process. The lock keeps
 * concurrent first calls from creating two, and only the first caller's logger is used.
 */
using GarleVik.Log;
using GarleVik.zmq;
using ZenveRa.NamedPipes;
using System.Runtime.CompilerServices;

namespace GarleVik.zmq
{
    public class PipeCoreProvider
    {
        private static SupervisorClient _supervisorClient;
        private static readonly object _guard = new object();

        public static SupervisorClient supervisorPipe(ILogger logger)
        {
            lock (_guard)
            {
                if (_supervisorClient == null)
                {
                    _supervisorClient = new SupervisorClient(logger);
                }
            }
            return _supervisorClient;
        }
    }
}
