/*
 * Holds an event record whose properties map to lower-case JSON keys, with the type written as its
 * enum name. ToString shows the user only as the result of StringUtils.Sha256Hash.
 */
namespace GarleVik.Event.SystemEvent
{
   using GarleVik.Utils;
   using Newtonsoft.Json;
   using Newtonsoft.Json.Converters;
   
   public struct SystemEvent
    {
        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public SystemEventType SystemEventType { get; set; }

        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty("user")]
        public string User { get; set; }

        [JsonProperty("context")]
        public string Context { get; set; }

        public override string ToString()
        {
            return $"[Event={SystemEventType}, User={StringUtils.Sha256Hash(User)}, Timestamp={this.Timestamp}, Context={this.Context}]";
        }
    }
}
