/*
 * Describes one installer as returned by the admin server, with JSON keys name, downloadUrl,
 * version and checksum; the copy constructor takes over all four values.
 */
using Newtonsoft.Json;

namespace NorbeVo.Update
{
  public class InstallerInfo
  {
    /// <summary>
    /// Parameterless, so Json.NET can create instances when deserializing.
    /// </summary>
    public InstallerInfo()
    {
      
    }

    public InstallerInfo(InstallerInfo previousInstaller)
    {
      Name = previousInstaller.Name;
      DownloadUrl = previousInstaller.DownloadUrl;
      Version = previousInstaller.Version;
      Checksum = previousInstaller.Checksum;
    }

    [JsonProperty("name")]
    public String? Name { get; set; } = null;

    [JsonProperty("downloadUrl")]
    public String? DownloadUrl { get; set; } = null;

    [JsonProperty("version")]
    public String? Version { get; set; } = null;

    [JsonProperty("checksum")]
    public String? Checksum { get; set; } = null;
  }
}
