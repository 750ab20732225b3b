namespace TalvaNor.Collector
{
    public enum MetricProvider
    {
        VICTORIA
    }
}
