/*
 * Resolves, in milliseconds, how often the signed-in user's agent samples and ships its data. The
 * constructor reads the admin base URL and logger from the monitor configuration, then blocks
 * until a session reports an active user, so construction does not return while no one is signed
 * in. GetIntervals asks the admin service for that user's parameters and falls back to the local
 * configuration for the same user on any exception. In both cases it copies the result into
 * AgentStatusInterval's static fields as well as returning it.
 */
using System.Reflection;
using GarleVik.Log;
using GarleVik.Network;
using GarleVik.Remote;
using GarleVik.Session;
using GarleVik.Utils;
using TalvaNor.Configuration;
using TalvaNor.Utils;

namespace TalvaNor.Monitor;

public class HMInterval
{
    public ILogger logger;

    public HMInterval(MonitorConfiguration configuration)
    {
        url = configuration.MetricsRuntimeConfiguration.AdminUrl;
        logger = configuration.Logger;
        activeUser = WaitForFirstUser(logger);
    }

    public string activeUser { get; }
    private string url { get; }

    /// <summary>
    /// Polls every 30 seconds and keeps the first non-null user; activeUser is fixed after this, so
    /// a later change of user is not picked up by this instance.
    /// </summary>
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

    public AgentStatusInterval GetIntervals()
    {
        var parametersPath = "/api/agent/parameters";
        var hostNameKey = "host-name";
        var userNameKey = "user-name";
        var agentVersionKey = "agent-version";
        var parametersUrl = url + parametersPath;
        // These headers identify the machine, user and agent build to the admin service; the
        // version is an empty string when it cannot be read.
        Dictionary<string, string> headers = new()
        {
            { hostNameKey, Environment.MachineName },
            { userNameKey, activeUser },
            { agentVersionKey, GetAgentVersion() }
        };

        var userParametersUrl = parametersUrl + "/" + activeUser;
        try
        {
            RestCaller.Call<AgentStatus>(userParametersUrl, out var agent, headers);
            var shippingSeconds = IntervalUtil.ResolveShippingInterval(agent.CpuMetricsAgentDataShippingIntervalSeconds,
                agent.HmMetricsAgentDataShippingIntervalSeconds);

            // Server values are in seconds; for example, a 60-second shipping interval becomes
            // 60000 ms.
            var intervals = new AgentStatusInterval(shippingSeconds * 1000,
                agent.HmMetricsAgentDataSamplingIntervalSeconds * 1000);
            AgentStatusInterval.shippingIntervalStatic = shippingSeconds * 1000;
            AgentStatusInterval.samplingIntervalStatic = agent.HmMetricsAgentDataSamplingIntervalSeconds * 1000;

            return intervals;
        }
        catch
        {
            // Any exception in the try block, from the call or from reading its result, lands
            // here, and the configured values for the same user are used instead, also converted
            // from seconds.
            int shippingInterval =
                ConfigurationProvider.ConfigurationGetter(activeUser).IntervalShipping * 1000;
            int samplingInterval =
                ConfigurationProvider.ConfigurationGetter(activeUser).HmMetricsAgentDataSamplingIntervalSeconds * 1000;
            AgentStatusInterval.shippingIntervalStatic =
                ConfigurationProvider.ConfigurationGetter(activeUser).IntervalShipping * 1000;
            AgentStatusInterval.samplingIntervalStatic =
                ConfigurationProvider.ConfigurationGetter(activeUser).HmMetricsAgentDataSamplingIntervalSeconds * 1000;
            return new AgentStatusInterval(shippingInterval, samplingInterval);
        }
    }

    private string GetAgentVersion()
    {
        try
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            return version.Remove(version.LastIndexOf('.'));
        }
        catch (Exception e)
        {
            return "";
        }
    }
}
