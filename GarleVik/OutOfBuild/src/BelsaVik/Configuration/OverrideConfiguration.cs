using System.Collections.Generic;
using GarleVik.Component;
using GarleVik.Configuration.RuntimeConfiguration;

namespace BelsaVik.Configuration
{
    /// <summary>
    /// Holds per-component parameter overrides parsed from a command-line string in the form
    /// "component@key=value;component@key=value".
    /// </summary>
    public class OverrideConfiguration
    {
        private Dictionary<ComponentType, List<Parameter>> _dynamic;

        public OverrideConfiguration(string cmdParameters)
        {
            _dynamic = new Dictionary<ComponentType, List<Parameter>>();
            Resolve(cmdParameters);
        }

        /// <summary>
        /// Intentionally a no-op; parsed overrides are kept but not applied to any component.
        /// </summary>
        public void Apply(ConfigurationComponent configurationComponent)
        {
            //Currently not any collection is flexible
        }

        private void Resolve(string cmdParameters)
        {
            // An empty string yields one empty entry, which ResolveParam ignores.
            foreach (var parameter in cmdParameters.Split(';'))
            {
                ResolveParam(parameter);
            }
        }

        private List<Parameter> GetAlternativeParameters(ComponentType componentType)
        {
            if (_dynamic.ContainsKey(componentType))
            {
                return _dynamic[componentType];
            }

            return new List<Parameter>();
        }

        /// <summary>
        /// Entries without exactly one "@" or exactly one "=" are skipped quietly, so "a@b=c=d" is
        /// ignored rather than taken as key b with value "c=d".
        /// </summary>
        private void ResolveParam(string rawParameter)
        {
            var splittedParam = rawParameter.Split("@");
            if (splittedParam.Length != 2)
            {
                return;
            }

            var componentType = ComponentType.Of(splittedParam[0]);
            var rawParam = splittedParam[1].Split("=");

            if (rawParam.Length != 2)
            {
                return;
            }

            if (!_dynamic.ContainsKey(componentType))
            {
                _dynamic[componentType] = new List<Parameter>();
            }

            _dynamic[componentType]
                .Add(new Parameter()
                {
                    Key = rawParam[0],
                    Value = rawParam[1]
                });
        }
    }
}
