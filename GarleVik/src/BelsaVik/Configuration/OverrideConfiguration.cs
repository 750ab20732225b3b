using System;
using System.Collections.Generic;
using GarleVik.Component;
using GarleVik.Configuration.RuntimeConfiguration;

namespace BelsaVik.Configuration
{
    /// <summary>
    /// Parses overrides of the form COMPONENT@key=value joined by ';' and groups them by component
    /// type.
    /// </summary>
    public class OverrideConfiguration
    {
        private Dictionary<ComponentType, List<Parameter>> _dynamic;

        // i.e. SUPERVISOR@keys=1,2;AGENT@reading_period=1
        public OverrideConfiguration(string cmdParameters)
        {
            _dynamic = new Dictionary<ComponentType, List<Parameter>>();
            Resolve(cmdParameters);
        }

        /// <summary>
        /// Left empty; the parsed overrides are not applied to the component here.
        /// </summary>
        public void Apply(ConfigurationComponent configurationComponent)
        {
        }

        private void Resolve(string cmdParameters)
        {
            // An empty string yields one empty token, which ResolveParam then ignores.
            var tokens = cmdParameters.Split(';');
            foreach (var token in tokens) ResolveParam(token);
        }

        private List<Parameter> GetAlternativeParameters(ComponentType componentType)
        {
            if (_dynamic.ContainsKey(componentType))
                return _dynamic[componentType];

            // An unknown component gets a new empty list that is not stored in the map.
            return new List<Parameter>();
        }

        private void ResolveParam(string rawParameter)
        {
            // Tokens without exactly one '@' are skipped, as are values holding '='. For example,
            // "AGENT@a=b=c" is dropped.
            var @params = rawParameter.Split('@');
            if (@params.Length != 2)
                return;

            var componentType = ComponentType.Of(@params[0]);
            var kvs = @params[1].Split('=');
            if (kvs.Length != 2)
                return;

            // Repeated keys for the same component are all kept in order; none is replaced.
            if (!_dynamic.ContainsKey(componentType))
                _dynamic[componentType] = new List<Parameter>();

            _dynamic[componentType].Add(new Parameter
            {
                Key = kvs[0],
                Value = kvs[1]
            });
        }
    }
}
