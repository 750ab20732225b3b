/*
 * Proxy address read from JSON as "Ip" and "Port"; the empty constructor lets Json.NET create
 * instances.
 */
using Newtonsoft.Json;

namespace GarleVik.Models
{
    public class PelvatorProxy
    {
        [JsonProperty("Ip")]
        public string Ip;

        [JsonProperty("Port")]
        public int Port;

        public PelvatorProxy(string ip, int port)
        {
            Ip = ip;
            Port = port;
        }

        public PelvatorProxy()
        {
        }
    }
}
