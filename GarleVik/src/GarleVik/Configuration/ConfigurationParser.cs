using System.IO;
using Newtonsoft.Json;
using GarleVik.Configuration.RuntimeConfiguration;

namespace GarleVik.Configuration;

public static class ConfigurationParser
{
    public static T Parse<T>(string configFile)
    {
        // FileShare.ReadWrite lets the file be read while another writer holds it open.
        using var reader =
            new StreamReader(new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var jsonDataString = reader.ReadToEnd();
        // An empty or whitespace-only file yields default(T), null for reference types, rather
        // than a parse exception.
        if(string.IsNullOrWhiteSpace(jsonDataString))
            return default(T);
        
        return JsonConvert.DeserializeObject<T>(jsonDataString);
    }

    public static void Serialize(string outPath, dynamic configuration)
    {
        // Indented so the written file stays readable; the dynamic argument is serialized by its
        // runtime type.
        var serializedConfig = JsonConvert.SerializeObject(configuration, Formatting.Indented);
        File.WriteAllText(outPath, serializedConfig);
    }
}
