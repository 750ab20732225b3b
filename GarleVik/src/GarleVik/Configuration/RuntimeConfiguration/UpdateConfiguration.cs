using Newtonsoft.Json;

namespace GarleVik.Configuration.RuntimeConfiguration;

public class UpdateConfiguration
{
    public UpdateConfiguration()
    {
        // Period is stored as 10; its unit is not shown here.
        Period = 10;
        SwVersion = "INFO";
        AppDataPath = "\\Roaming\\ZenveRa";
    }
    [JsonProperty("period")]
    public int Period { get; set; }
    [JsonProperty("swVersion")]
    public string SwVersion { get; set; }
    [JsonProperty("appDataPath")]
    public string AppDataPath { get; set; }
}
