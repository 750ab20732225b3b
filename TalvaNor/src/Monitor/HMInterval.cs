using System.Reflection;
using GarleVik.Log;
using GarleVik.Network;
using GarleVik.Remote;
using GarleVik.Session;
using GarleVik.Utils;
using TalvaNor.Configuration;
using TalvaNor.Utils;

namespace TalvaNor.Monitor;

/// <summary>
/// Fetches sampling and shipping intervals from the admin server, falling back to local
/// configuration.
/// </summary>
public class HMInterval
{
    public ILogger logger;

    public HMInterval(MonitorConfiguration configuration)
    {
        url = configuration.MetricsRuntimeConfiguration.AdminUrl;
        logger = configuration.Logger;
        // The constructor blocks until a user session is active, polling every 30 seconds.
        activeUser = WaitForFirstUser(logger);
    }

    public string activeUser { get; }
    private string url { get; }

    private string WaitForFirstUser(ILogger logger)
    {
        var session = new Session(logger);
        var activeUser = session.ActiveUser;

        while (activeUser is null)
        {
            Thread.Sleep(30_000);
            activeUser = session.ActiveUser;
        }

        return activeUser;
    }

    /// <summary>
    /// Returns intervals in milliseconds and also stores them in the static fields of
    /// AgentStatusInterval.
    /// </summary>
    public AgentStatusInterval GetIntervals()
    {
        var url1 = "/api/agent/parameters";
        var userName = "host-name";
        var activeUserKey = "user-name";
        var agentVersion = "agent-version";
        var rest_url = url + url1;
        Dictionary<string, string> headers = new()
        {
            { userName, Environment.MachineName },
            { activeUserKey, activeUser },
            { agentVersion, GetAgentVersion() }
        };

        // The active user goes in both the path and a header, e.g.
        // "<admin>/api/agent/parameters/alice".
        var requestParams = rest_url + "/" + activeUser;
        try
        {
            RestCaller.Call<AgentStatus>(requestParams, out var agent, headers);
            // The shipping interval comes from combining the CPU and HM shipping values; sampling
            // takes the HM value alone.
            var s = IntervalUtil.ResolveShippingInterval(agent.CpuMetricsAgentDataShippingIntervalSeconds,
                agent.HmMetricsAgentDataShippingIntervalSeconds);

            var intervals = new AgentStatusInterval(s * 1000,
                agent.HmMetricsAgentDataSamplingIntervalSeconds * 1000);
            AgentStatusInterval.shippingIntervalStatic = s * 1000;
            AgentStatusInterval.samplingIntervalStatic = agent.HmMetricsAgentDataSamplingIntervalSeconds * 1000;

            return intervals;
        }
        catch
        {
            // Any failure, network or parsing, falls back to the local configuration for this
            // user.
            int newInterval =
                ConfigurationProvider.ConfigurationGetter(activeUser).IntervalShipping * 1000;
            int hm_newInterval =
                ConfigurationProvider.ConfigurationGetter(activeUser).HmMetricsAgentDataSamplingIntervalSeconds * 1000;
            AgentStatusInterval.shippingIntervalStatic =
                ConfigurationProvider.ConfigurationGetter(activeUser).IntervalShipping * 1000;
            AgentStatusInterval.samplingIntervalStatic =
                ConfigurationProvider.ConfigurationGetter(activeUser).HmMetricsAgentDataSamplingIntervalSeconds * 1000;
            var intervals = new AgentStatusInterval(newInterval, hm_newInterval);
            return intervals;
        }
    }

    private string GetAgentVersion()
    {
        try
        {
            var executingAssembly = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string agentVersion = executingAssembly.Remove(executingAssembly.LastIndexOf('.'));
            return agentVersion;
        }
        catch (Exception e)
        {
            return "";
        }
    }
}
