using Newtonsoft.Json;

namespace NorbeVo.Update
{
  /// <summary>
  /// The server's promtail settings for one user: the Windows events to send and their hash.
  /// </summary>
  public class PromtailSettings
  {
    [JsonProperty("hashCode")]
    public string HashCode { get; set; }

    [JsonProperty("xpathQuery")]
    public string XpathQuery { get; set; }
  }
}
