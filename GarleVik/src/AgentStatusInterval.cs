/// <summary>
/// Shipping and sampling intervals. The static properties are set in milliseconds by AgentMonitor.
/// </summary>
public class AgentStatusInterval
{
    public int shippingInterval;
    public int samplingInterval;

    public static int shippingIntervalStatic { get; set; }

    public static int samplingIntervalStatic { get; set; }

    public AgentStatusInterval(int shippingInterval, int samplingInterval)
    {
        this.shippingInterval = shippingInterval;
        this.samplingInterval = samplingInterval;
    }
}
