public class AgentStatusInterval
{
    //Interval in milliseconds
    public static int shippingIntervalStatic { get; set; }
    //Interval in milliseconds
    public static int samplingIntervalStatic { get; set; }

    /// <summary>
    /// Instance copy of the two intervals, set once by the constructor; the static pair above is
    /// what the monitor writes on each fetch.
    /// </summary>
    public int shippingInterval;
    public int samplingInterval;

    public AgentStatusInterval(int shippingInterval, int samplingInterval) {
        this.shippingInterval = shippingInterval;
        this.samplingInterval = samplingInterval;
    }
}
