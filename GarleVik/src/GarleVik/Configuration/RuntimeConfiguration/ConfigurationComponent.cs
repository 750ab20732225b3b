using System.Collections.Generic;
using Newtonsoft.Json;
using Serilog.Events;

namespace GarleVik.Configuration.RuntimeConfiguration;

/// <summary>
/// One launchable component; StaticParameters and ConstParameters are null when absent from JSON.
/// </summary>
public class ConfigurationComponent
{
    [JsonProperty("path")]
    public string Path { get; set; }

    [JsonProperty("executable")]
    public string Executable { get; set; }

    [JsonProperty("workdir")]
    public string WorkingDirectory { get; set; }

    [JsonProperty("pattern")]
    public string ParamConstructPattern { get; set; }

    [JsonProperty("staticParameters")]
    public List<Parameter> StaticParameters { get; set; }

    [JsonProperty("constParameters")]
    public List<string> ConstParameters { get; set; }

}
