/*
 * Defines the four-call contract that every metric publisher implements, plus a base that supplies
 * the shared Total and Other labels, a logger and a threshold.
 */
using GarleVik.Log;

namespace TalvaNor.Metrics;

public abstract class VictoriaBase
{
    public abstract void Update();

    public abstract void Publish(double timestamp);

    public abstract void Refresh();

    public abstract void UpdateNetworkOptimizations(bool enableFunctionSendingOptimizations);
}

public abstract class VictoriaBaseMetrics : VictoriaBase
{
    protected const string ResourceTotalName = "Total";
    protected const string OtherTotalName = "Other";
    protected readonly ILogger Logger;
    /// <summary>
    /// Stays 0 when the one-argument constructor is used, so publishers built that way have no
    /// threshold.
    /// </summary>
    protected readonly int _threshold;

    protected VictoriaBaseMetrics(ILogger logger)
    {
        Logger = logger;
    }
    
    protected VictoriaBaseMetrics(ILogger logger, int threshold)
    {
        Logger = logger;
        _threshold = threshold;
    }
}
