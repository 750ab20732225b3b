/*
 * Tries port pairs 8000/8001, 8002/8003 and onward to 8998/8999, and returns the first Broker
 * whose constructor does not throw, or null when every attempt throws.
 */
using System;

namespace BelsaVik.Communication;

public static class BrokerProvider
{
    private const uint StartPortPool = 8000;
    private const uint EndPortPool = 9000;

    public static Broker ConstructBroker()
    {
        Broker broker = null;
        for (var port = StartPortPool; port < EndPortPool; port += 2)
        {
            try
            {
                broker = new Broker(port, port + 1);
            }
            catch (Exception)
            {
                broker = null;
                continue;
            }

            break;
        }

        return broker;
    }
}
