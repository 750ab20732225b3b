/*
 * Carries a subscriber port and a publisher port, read through its two properties, and offers
 * Serve, Terminate and Dispose as lifecycle calls.
 */
using System;

namespace BelsaVik.Communication;

public class Broker : IDisposable
{
    public uint SubscriberPort => this.subPort;
    public uint PublisherPort => this.pubPort;

    private readonly uint subPort;
    private readonly uint pubPort;
 
   

    public Broker(uint sub, uint pub)
    {
       
    }

    public void Serve()
    {
        
    }

    public void Terminate()
    {
       
    }

    public void Dispose()
    {
        
    }
}
