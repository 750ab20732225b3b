/*
 * Builds a JSON settings document for unattended installation. Construct copies the path, URL and
 * installation-type fields from an InstallerConfiguration and turns its component list into
 * strings. Store then serializes the object with Newtonsoft.Json and writes it to a fixed file.
 */
using GarleVik.Component;
using GarleVik.Configuration.Installer;

namespace NorbeVo.Configuration.Installer;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

public class SilentInstallConfiguration
{
    /// <summary>
    /// Relative path, so the file lands two levels above the process working directory;
    /// WriteAllText replaces any file already there.
    /// </summary>
    private const string _path = "../../installer_config.json";

    [JsonProperty("path")]
    public string? Path { get; set; }
    [JsonProperty("server-url")]
    public string? ServerUrl { get; set; }
    [JsonProperty("admin-url")]
    public string? AdminUrl { get; set; }
    [JsonProperty("base-url")]
    public string? BaseUrl { get; set; }
    [JsonProperty("installation-type")]    
    public string? InstallationType { get; set; }
    [JsonProperty("sections")]
    public List<string>? Sections { get; set; }

    public void Store()
    {
        string json = JsonConvert.SerializeObject(this);
        File.WriteAllText(_path, json);
    }
}

public static class SilentInstallConfigurationBuilder
{
    public static SilentInstallConfiguration Construct(InstallerConfiguration configuration)
    {
        return new SilentInstallConfiguration
        {
            Path = configuration.Path, 
            ServerUrl = configuration.ServerUrl, 
            AdminUrl = configuration.AdminUrl, 
            BaseUrl = configuration.BaseUrl,
            InstallationType = configuration.InstallationType,
            Sections = ConstructSections(configuration.Components),
        };
    }

    /// <summary>
    /// Each component becomes its ToString text, in list order; an empty list yields an empty list,
    /// and a null list throws at the foreach.
    /// </summary>
    private static List<string> ConstructSections(List<ComponentType> components)
    {
        List<string> sections = [];
        foreach (var component in components)
        {
            sections.Add(component.ToString());
        }

        return sections;
    }
}
