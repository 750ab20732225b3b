/*
 * Holds one address's latency measurement in milliseconds and its protocol tag.
 */
namespace TalvaNor.Metrics;

public class NetworkLatencyModel
{
    public string name;
    public long resultRoundTrip;
    public long resultNetworkLatency;
    public string protocol;
}
