using System.Collections.Generic;
using GarleVik.Component;
using Newtonsoft.Json;

namespace GarleVik.Configuration.Installer
{
    /// <summary>
    /// What one installer run is given: where to install, the servers, the installation type and
    /// the components to install.
    /// </summary>
    public class InstallerConfiguration
    {
        [JsonProperty("path")]
        public string Path { get; set; }
        [JsonProperty("server-url")]
        public string ServerUrl { get; set; }
        [JsonProperty("admin-url")]
        public string AdminUrl { get; set; }
        [JsonProperty("base-url")]
        public string BaseUrl { get; set; }
        [JsonProperty("storage")]
        public string Storage { get; set; }
        [JsonProperty("installation-type")]
        public string InstallationType { get; set; }
        [JsonProperty("components")]
        public List<ComponentType> Components { get; set; }
    }
}
