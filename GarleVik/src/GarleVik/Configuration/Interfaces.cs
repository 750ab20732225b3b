namespace GarleVik.Configuration
{
    public interface ILogConfiguration
    {
        object GetLogConfig();
    }

    public interface IListenerConfiguration
    {
        uint GetSubscriptionPort();
        string GetQueueHost();
    }

    public interface IListenerPublisherConfiguration
    {
        uint GetPublishingPort();
        uint GetSubscriptionPort();
        string GetQueueHost();
    }
}
