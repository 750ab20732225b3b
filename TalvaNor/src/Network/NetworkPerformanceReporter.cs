/*
 * Counts network bytes per process by listening to kernel TCP/IP events in a real-time ETW trace
 * session on a background task. Create builds a fresh reporter on each call and replaces the
 * static singleton with it. It starts the session only when the user's configuration enables
 * network process monitoring. The event handlers add each event's size to static per-PID maps
 * while holding a lock on setOfProcessID. The two getters drain those maps under the same lock, so
 * each getter call reports the bytes seen since its own previous call.
 */
using System.Diagnostics;
using TalvaNor.Configuration;
using TalvaNor.Remote;
using TalvaNor.Utils;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;

namespace TalvaNor.Network;

public sealed class NetworkPerformanceReporter : IDisposable
{
    /// <summary>
    /// Every PID seen since start, never pruned here; it also serves as the lock object for both
    /// maps.
    /// </summary>
    public static HashSet<int> setOfProcessID = new HashSet<int>();
    /// <summary>
    /// Bytes per PID from TCP and UDP, sent and received alike, since the last drain.
    /// </summary>
    public static Dictionary<int, long> MapOfProcessWithNetworkBandwith = new Dictionary<int, long>();
    /// <summary>
    /// Bytes per PID from TCP sends only; UDP sends go only into the map above.
    /// </summary>
    public static Dictionary<int, long> MapOfProcessWithSentNetworkBandwith = new Dictionary<int, long>();
    /// <summary>
    /// Created from the first admin URL passed to Create; later calls keep that instance and ignore
    /// their adminUrl.
    /// </summary>
    private static AgentMonitor _agentMonitor;
    private static string _userName;
    /// <summary>
    /// Static, so disposing any reporter disposes the session started by the latest one.
    /// </summary>
    private static TraceEventSession m_EtwSession { get; set; }
    private readonly Counters m_Counters = new();
    private int isWorking;
    private static NetworkPerformanceReporter _singletonNetwork;

    private NetworkPerformanceReporter()
    {
        this.isWorking = 1;
    }

    public static NetworkPerformanceReporter Create(string userName, string adminUrl)
    {
        if (_agentMonitor == null)
        {
            _agentMonitor = new AgentMonitor(adminUrl);
        }

        _userName = userName;
        var reporter = new NetworkPerformanceReporter();
        var networkProcessesMonitorEnabled = ConfigurationProvider.ConfigurationGetter(_userName).NetworkProcessesMonitorEnabled;
        if (networkProcessesMonitorEnabled)
        {
            reporter.Initialise();
        }

        _singletonNetwork = reporter;
        return _singletonNetwork;
    }

    /// <summary>
    ///     Create session for Network trace recording
    /// </summary>
    private void Initialise()
    {
        // Runs on the thread pool because Source.Process blocks until the session ends.
        Task.Run(() =>
        {
            StartEtwSession();
        });
        this.isWorking = 1;
    }

    public Dictionary<int, long> GetMapOfProcessWithNetwork()
    {
        var returnMap = new Dictionary<int, long>();
        lock (setOfProcessID)
        {
            foreach (var processID in setOfProcessID)
            {
                // Only PIDs with more than zero bytes are returned, and each one returned is
                // zeroed; for example, PID 42 at 1500 bytes yields {42: 1500}, and the next call
                // omits 42 unless new traffic has arrived.
                if (MapOfProcessWithNetworkBandwith.ContainsKey(processID) && MapOfProcessWithNetworkBandwith[processID] > 0)
                {
                    var currentNetworkBandwithValue = MapOfProcessWithNetworkBandwith[processID];
                    MapOfProcessWithNetworkBandwith[processID] = 0;
                    returnMap.Add(processID,currentNetworkBandwithValue);
                }
            }
        }
        
        ResetTimer();

        return returnMap;
    }
    
    public  Dictionary<int, long> GetMapOfProcessWithSentNetwork()
    {
        var returnMap = new Dictionary<int, long>();
        lock (setOfProcessID)
        {
            foreach (var processID in setOfProcessID)
            {
                // Drains the TCP-send counts the same way but independently of the total map, so
                // calling one getter does not clear the other.
                if (MapOfProcessWithSentNetworkBandwith.ContainsKey(processID) && MapOfProcessWithSentNetworkBandwith[processID] > 0)
                {
                    var currentNetworkBandwithValue = MapOfProcessWithSentNetworkBandwith[processID];
                    MapOfProcessWithSentNetworkBandwith[processID] = 0;
                    returnMap.Add(processID,currentNetworkBandwithValue);
                }
            }
        }

        return returnMap;
    }

    private void StartEtwSession()
    {
        try
        {
            ResetCounters();
            // The session is disposed when Process returns; only an exception, not that normal
            // return, reaches the restart below.
            using (m_EtwSession = new TraceEventSession("MyKernelAndClrEventsSession2"))
            {
                // Enables the kernel TCP/IP keyword only, so the handlers below receive send and
                // receive events for both protocols.
                m_EtwSession.EnableKernelProvider( KernelTraceEventParser.Keywords.NetworkTCPIP,KernelTraceEventParser.Keywords.None);
                m_EtwSession.Source.Kernel.UdpIpRecv +=
                    delegate(UdpIpTraceData data)
                    {
                        lock (setOfProcessID)
                        {
                            setOfProcessID.Add(data.ProcessID);
                            // Every handler walks all known PIDs to create any missing map entry,
                            // then adds the size only to the event's own PID.
                            foreach (var processIDItem in setOfProcessID)
                            {
                                if (!MapOfProcessWithNetworkBandwith.ContainsKey(processIDItem))
                                {
                                    MapOfProcessWithNetworkBandwith.Add(processIDItem, 0);
                                }

                                if (data.ProcessID == processIDItem)
                                {
                                    MapOfProcessWithNetworkBandwith[processIDItem] += data.size;
                                }
                            }
                        }
                    };
                m_EtwSession.Source.Kernel.TcpIpRecv += delegate(TcpIpTraceData data)
                {
                    lock (setOfProcessID)
                    {
                        setOfProcessID.Add(data.ProcessID);
                        foreach (var processIDItem in setOfProcessID)
                        {
                            if (!MapOfProcessWithNetworkBandwith.ContainsKey(processIDItem))
                            {
                                MapOfProcessWithNetworkBandwith.Add(processIDItem, 0);
                            }

                            if (data.ProcessID == processIDItem)
                            {
                                MapOfProcessWithNetworkBandwith[processIDItem] += data.size;
                            }
                        }
                    }
                };
                m_EtwSession.Source.Kernel.UdpIpSend += delegate(UdpIpTraceData data)
                {
                    lock (setOfProcessID)
                    {
                        setOfProcessID.Add(data.ProcessID);
                        foreach (var processIDItem in setOfProcessID)
                        {
                            if (!MapOfProcessWithNetworkBandwith.ContainsKey(processIDItem))
                            {
                                MapOfProcessWithNetworkBandwith.Add(processIDItem, 0);
                            }

                            if (data.ProcessID == processIDItem)
                            {
                                MapOfProcessWithNetworkBandwith[processIDItem] += data.size;
                            }
                        }
                    }
                };
                m_EtwSession.Source.Kernel.TcpIpSend += delegate(TcpIpSendTraceData data)
                {
                    lock (setOfProcessID)
                    {
                        setOfProcessID.Add(data.ProcessID);
                        foreach (var processIDItem in setOfProcessID)
                        {
                            if (!MapOfProcessWithNetworkBandwith.ContainsKey(processIDItem))
                            {
                                MapOfProcessWithNetworkBandwith.Add(processIDItem, 0);
                            }

                            if (data.ProcessID == processIDItem)
                            {
                                // TCP sends are the only events counted in both maps.
                                MapOfProcessWithNetworkBandwith[processIDItem] += data.size;
                            }

                            if (!MapOfProcessWithSentNetworkBandwith.ContainsKey(processIDItem))
                            {
                                MapOfProcessWithSentNetworkBandwith.Add(processIDItem, 0);
                            }

                            if (data.ProcessID == processIDItem)
                            {
                                MapOfProcessWithSentNetworkBandwith[processIDItem] += data.size;
                            }
                        }
                    }
                };

                // Blocks this task and delivers events to the handlers above until the session
                // stops.
                m_EtwSession.Source.Process();
            }
        }
        catch (Exception ex)
        {
            ResetCounters();
            m_EtwSession?.Dispose();

            // After a failure the session is rebuilt a minute later on a pool thread, so repeated
            // failures neither deepen the call stack nor spin.
            Task.Delay(60_000).ContinueWith(_ => StartEtwSession());
        }
    }

    private void ResetTimer()
    {
        var initialised = DateTime.Now;
    }

    private void ResetCounters()
    {
        lock (this.m_Counters)
        {
            this.m_Counters.Sent = 0;
            this.m_Counters.Received = 0;
        }

        var initialised = DateTime.Now;
    }

    private class Counters
    {
        public long Received = 0;
        public long Sent = 0;
    }

    public void Dispose()
    {
        // Disposes the static session, ending event collection for whichever reporter started it.
        m_EtwSession?.Dispose();
    }
}
