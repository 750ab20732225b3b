namespace GarleVik.Configuration.RuntimeConfiguration;

/// <summary>
/// Lowercase names serialize as "key"/"value" with no attributes needed.
/// </summary>
public class SettingEntry
{
    public string key { get; set; }
    public string value { get; set; }
}
