/*
 * Wraps a single RuntimeConfigurationProvider opened for the user app space and exposes its
 * runtime config, static network settings, ports and logger hook. The queue host is fixed to the
 * loopback address.
 */
using GarleVik.Configuration;
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.Log;

namespace BelsaVik.Configuration;

public class SupervisorConfiguration : AssemblyLogConfiguration, IListenerPublisherConfiguration
{
    private readonly RuntimeConfigurationProvider _configuration;

    public SupervisorConfiguration(SupervisorCmdArgs args)
    {
        // Built without a logger; SetLogger hands one to the provider later.
        _configuration = new RuntimeConfigurationProvider(args.ConfigPath, args.OverwriteConfigItems, logger: null,
            AppSpace.User);
    }

    public Config Config => _configuration.RuntimeConfiguration;

    /// <summary>
    /// Calls StaticNetworkConfiguration on every access instead of keeping a result.
    /// </summary>
    public Network Network => _configuration.StaticNetworkConfiguration(AppSpace.User);

    /// <summary>
    ///     This method is needed to keep share single RuntimeConfigurationProvider instance between extractors.
    /// </summary>
    public RuntimeConfigurationProvider Runtime => _configuration;

    public uint GetPublishingPort()
    {
        return _configuration.PublisherPort;
    }

    public uint GetSubscriptionPort()
    {
        return _configuration.SubscriberPort;
    }

    public string GetQueueHost()
    {
        return "127.0.0.1";
    }

    public void SetLogger(ILogger logger)
    {
        _configuration.SetLogger(logger);
    }
}
