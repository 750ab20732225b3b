using System.Collections.Generic;
using System.Linq;

namespace GarleVik.Configuration.RuntimeConfiguration;

/// <summary>
/// Keys are markers; any static parameter whose Value equals a marker gets that item's value.
/// </summary>
public class SharedConfiguration
{
    private readonly Dictionary<string, object> _items;

    public SharedConfiguration(Dictionary<string,object> mapping)
    {
        _items = mapping;
    }

    public void Apply(ConfigurationComponent configurationComponent)
    {
        foreach (var kvp in _items)
        {
            ApplySingle(kvp.Key, kvp.Value, configurationComponent);
        }
    }

    private static void ApplySingle(string marker, dynamic value, ConfigurationComponent configurationComponent)
    {
        // A parameter with a null Value throws here; comparison is ordinal and case-sensitive.
        var parameters = configurationComponent.StaticParameters?.Where(parameter => parameter.Value.Equals(marker));
        if (parameters == null) return;
        foreach (var parameter in parameters)
        {
            // A null item value throws on ToString; replacement happens in place on the component.
            parameter.Value = value.ToString();
        }
    }

}
