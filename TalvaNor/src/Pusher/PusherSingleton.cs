using GarleVik.Log;
using GarleVik.Network;
using Newtonsoft.Json;
using TalvaNor.Configuration;
using TalvaNor.Database.Models;

namespace TalvaNor.Pusher;

/// <summary>
/// Keeps the records every collector saves until they are shipped; one store for all threads.
/// </summary>
public static class PusherSingleton
{
    private static readonly List<PelvatorMetricDB> Records = new List<PelvatorMetricDB>();

    public static void Save(PelvatorMetricDB record)
    {
        lock (Records)
        {
            Records.Add(record);
        }
    }

    /// <summary>
    /// Posts what was saved, gzipped, to the metrics endpoint under the user's uuid, with the host,
    /// user and job; the records are dropped once the endpoint accepts them (200), else they wait
    /// for the next shipping.
    /// </summary>
    public static bool Ship(MetricsRuntimeConfiguration configuration, ILogger logger)
    {
        List<PelvatorMetricDB> records;
        lock (Records)
        {
            records = Records.ToList();
        }

        if (records.Count == 0)
            return true;

        var metadata = MetadataService.GetDefault;
        var content = JsonConvert.SerializeObject(new
        {
            host = metadata?.hostName ?? Environment.MachineName,
            user = metadata?.clientName,
            job = configuration.PrometheusJob,
            metrics = records
        });
        if (!RestCaller.Post(configuration.PrometheusEndpoint, metadata?.userUuid ?? "", content, logger))
        {
            logger.Error($"Metrics not shipped, {records.Count} kept for the next shipping");
            return false;
        }

        lock (Records)
        {
            Records.RemoveRange(0, records.Count);
        }
        logger.Info($"Shipped {records.Count} metrics to {configuration.PrometheusEndpoint}");
        return true;
    }
}
