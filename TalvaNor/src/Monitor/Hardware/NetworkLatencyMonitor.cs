/*
 * Measures latency to the configured addresses, choosing an ICMP ping, a TCP connect or an HTTP
 * request by a substring in each address. Update probes the addresses one after another. Each
 * successful probe writes its result into the static resultMap keyed by the address, and getResult
 * snapshots that map for publishing. For ICMP, the ping callback passes its reply time through the
 * static value field, which the waiting thread reads only after the callback signals.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using GarleVik.Log;
using TalvaNor.Remote;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Linq;
using TalvaNor.Metrics;

namespace TalvaNor.Monitor.Hardware;

public class NetworkLatencyMonitor : Monitor
{
    /// <summary>
    /// Written by PingCompletedCallback and read by MeasureICMP after its wait; 0 marks a failed
    /// ping.
    /// </summary>
    public static long value;
    private static List<String> urls { get; set; }

    public static ConcurrentBag<NetworkLatencyModel> result = new ConcurrentBag<NetworkLatencyModel>();

    public static ConcurrentDictionary<string, NetworkLatencyModel> resultMap = new ConcurrentDictionary<string, NetworkLatencyModel>();

    public override void Update()
    {
        urls = AgentMonitor.NetworkAddresses.ToList();
        PrepareMap(urls);

        foreach (string url in urls)
        {
            // Pauses 2.5 s before every address, so one Update lasts at least 2.5 s times the
            // number of addresses.
            Thread.Sleep(2500);
            // The checks are independent and case-insensitive, so an address containing several of
            // the tags is probed once for each tag it matches.
            if (url.ToLower().Contains("icmp"))
            {
                MeasureICMP(url);
            }
            if (url.ToLower().Contains("tcp"))
            {
                MeasureTCP(url);
            }
            if (url.ToLower().Contains("http"))
            {
                var task = Task.Run(() =>
                {
                    return MeasureHTTP(url);
                });
                // Waits up to 10 s; if that time runs out, the task keeps running and may still
                // write to resultMap later.
                task.Wait(TimeSpan.FromSeconds(10));
            }
        }
    }

    public override void Refresh()
    {
    }

    /// <summary>
    /// Discards the whole map as soon as one configured address has no entry. When every address
    /// already has one, the map is kept, including entries for addresses no longer configured.
    /// </summary>
    private static void PrepareMap(List<string> urls)
    {
        foreach(var item in urls)
        {
            if(!resultMap.ContainsKey(item)){
                resultMap = new ConcurrentDictionary<string, NetworkLatencyModel>();
                return;
            }
        }
    }

     private async Task MeasureHTTP(string url)
    {
        // Any failure is swallowed, including a timeout or a bad address, which leaves the
        // address's previous map entry in place.
        try
        {
            string cleanString;
            if (url.ToLower().Contains("https"))
            {
                // Removes the backslash form of the scheme prefix; the rest, trimmed, is passed to
                // GetAsync.
                cleanString = url.Replace("https:\\", "");
            }
            else
            {
                cleanString = url.Replace("http:\\", "");
            }

            var stopwatch = new System.Diagnostics.Stopwatch();
            using (var handler = new HttpClientHandler())
            {
                using (var client = new HttpClient(handler))
                {
                    stopwatch.Start();
                    // Timing stops once the response headers arrive, so the body download is
                    // excluded, and a response with any status code counts as a result.
                    await client.GetAsync(cleanString.Trim(), HttpCompletionOption.ResponseHeadersRead);

                    stopwatch.Stop();
                    var measurement = new NetworkLatencyModel();
                    measurement.name = url;
                    measurement.resultRoundTrip = stopwatch.ElapsedMilliseconds;
                    measurement.resultNetworkLatency = stopwatch.ElapsedMilliseconds;
                    measurement.protocol = "http/https";

                    if(!resultMap.ContainsKey(url)) {
                        resultMap.TryAdd(url, measurement);
                    }
                    else {
                        resultMap[url] = measurement;
                    }

                    result.Add(measurement);
                    client.Dispose();
                }
            }
        }
        catch (Exception e)
        {
        }
    }



    private void MeasureTCP(string url)
    {
        try
        {
            
            string cleanString = url.Replace("tcp://", "");
            string[] parts = cleanString.Split(':');
            
            var stopwatch = new System.Diagnostics.Stopwatch();
            using (var client = new TcpClient())
            {
                stopwatch.Start();
                var connectResult = client.BeginConnect(parts[0].Trim(), int.Parse(parts[1]), null, null);
                // Waits at most 5 s for the connection. The elapsed time is read right after this
                // wait, before EndConnect and Stop.
                connectResult.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5));
                if (client.Connected)
                {
                    var measurement = new NetworkLatencyModel();
                    measurement.name = url;
                    measurement.resultRoundTrip = stopwatch.ElapsedMilliseconds;
                    measurement.resultNetworkLatency = stopwatch.ElapsedMilliseconds;
                    client.EndConnect(connectResult);
                    stopwatch.Stop();
                    measurement.protocol = "tcp";

                    if(!resultMap.ContainsKey(url)) {
                        resultMap.TryAdd(url, measurement);
                    }
                    else {
                        resultMap[url] = measurement;
                    }

                    result.Add(measurement);
                }
                else
                {
                    // A connection not made within the wait records nothing, so the previous entry
                    // for the address stays.
                    client.Close();
                }
            }
        }
        catch (Exception e)
        {
        }
    }

    private void MeasureICMP(string url)
    {
        Uri uri = new Uri(url.Replace("icmp://", "Http://"));
        
        String address = uri.Host;
        

        var measurement = new NetworkLatencyModel();
        measurement.name = url;
        AutoResetEvent waiter = new AutoResetEvent(false);
        Ping pingSender = new Ping();

        // When the PingCompleted event is raised, the PingCompletedCallback method is called.
        pingSender.PingCompleted += PingCompletedCallback;

        // Create a buffer of 32 bytes of data to be transmitted.
        string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
        byte[] buffer = Encoding.ASCII.GetBytes(data);

        int timeout = 2000;

        // Set options for transmission:
        // The data can go through 64 gateways or routers
        // before it is destroyed, and the data packet
        // cannot be fragmented.
        PingOptions options = new PingOptions(64, true);

        // Send the ping asynchronously.
        // Use the waiter as the user token.
        // When the callback completes, it can wake up this thread.
        pingSender.SendAsync(address, timeout, buffer, options, waiter);

        // Blocks with no limit of its own; the 2000 ms ping timeout is what ends an unanswered
        // ping.
        waiter.WaitOne();
        measurement.resultRoundTrip =  value;
        measurement.resultNetworkLatency = value;
        measurement.protocol = "icmp";

        // A zero value, from an error or from a reply with zero round-trip time, is not recorded.
        if(value != 0) {
            if(!resultMap.ContainsKey(url)) {
                resultMap.TryAdd(url, measurement);
            }
            else {
                resultMap[url] = measurement;
            }
            result.Add(measurement);
        }
    }

    public static List<NetworkLatencyModel> getResult()
    {
        // Returns a copy of the current values, so later probes don't change the returned list.
        return resultMap.Values.ToList();
    }

    public override void Print()
    {
    }

    public override void UpdateNetworkOptimizations(bool enableFunctionSendingOptimizations)
    {
        // Necessary for Network Optimization, not applicable in the network latency monitor
    }

    /// <summary>
    /// Every path ends with Set, so the wait in MeasureICMP always ends. The earlier Set calls only
    /// repeat that signal on the same per-call event.
    /// </summary>
    private static void PingCompletedCallback(object sender, PingCompletedEventArgs e)
    {
        if (e.Cancelled)
        {
            ((AutoResetEvent)e.UserState).Set();
        }

        if (e.Error != null)
        {
            value = 0;
            ((AutoResetEvent)e.UserState).Set();
        }
        else
        {
            value = e.Reply.RoundtripTime;
        }
        ((AutoResetEvent)e.UserState).Set();
    }
}
