namespace TalvaNor.Collector;

public enum CollectorType
{
    HwDrive,
    UserProcess,
    HwNetworkLatency
}
