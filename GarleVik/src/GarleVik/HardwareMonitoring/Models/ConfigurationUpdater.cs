/*
 * Holds no state and does nothing beyond its parameterless constructor.
 */
namespace GarleVik.HardwareMonitoring.Models;

public class ConfigurationUpdater
{
    public ConfigurationUpdater()
    {
    }
}
