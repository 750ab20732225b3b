using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace GarleVik.Component
{
    /// <summary>
    /// An agent component, written and read by its name.
    /// </summary>
    [JsonConverter(typeof(ComponentTypeConverter))]
    public sealed class ComponentType
    {
        public static readonly ComponentType Empty = new ComponentType("Empty");
        public static readonly ComponentType Processor = new ComponentType("Processor");
        public static readonly ComponentType Recorder = new ComponentType("Recorder");
        public static readonly ComponentType Supervisor = new ComponentType("Supervisor");
        private static readonly List<ComponentType> All = new List<ComponentType> { Empty, Processor, Recorder, Supervisor };

        private readonly string _name;

        private ComponentType(string name)
        {
            _name = name;
        }

        /// <summary>
        /// The component of that name, case-insensitive; Empty for any other name.
        /// </summary>
        public static ComponentType Of(string name)
        {
            return All.FirstOrDefault(type => string.Equals(type._name, name?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Empty;
        }

        public override string ToString() => _name;

        private class ComponentTypeConverter : JsonConverter<ComponentType>
        {
            public override void WriteJson(JsonWriter writer, ComponentType value, JsonSerializer serializer) => writer.WriteValue(value?._name);

            public override ComponentType ReadJson(JsonReader reader, Type objectType, ComponentType existingValue, bool hasExistingValue, JsonSerializer serializer) =>
                Of(reader.Value as string);
        }
    }

    public class Component
    {
        public ComponentType Type { get; }

        private Component(ComponentType type)
        {
            Type = type;
        }

        public static Component Of(ComponentType type) => new Component(type);
    }
}
