using System.Collections.Generic;
using Newtonsoft.Json;

namespace TalvaNor.Configuration
{
    /// <summary>
    /// Lists of executable names and java entries, bound to the "executables" and "java" JSON keys.
    /// </summary>
    public class PelvatorSpecific
    {
        [JsonProperty("executables")]
        public List<string> Executables { get; set; }

        [JsonProperty("java")]
        public List<string> Java { get; set; }
    }
}
