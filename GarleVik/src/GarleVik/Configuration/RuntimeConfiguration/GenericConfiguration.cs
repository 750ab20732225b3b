using System.Collections.Generic;
using System.Linq;
using ZenveRa.Models;
using Newtonsoft.Json;

namespace GarleVik.Configuration.RuntimeConfiguration;

public class GenericConfiguration
{
    private LogLevel _logLevel = LogLevel.Info;
    /// <summary>
    /// EnableAdminRecorder is assigned twice; both assignments set false.
    /// </summary>
    public GenericConfiguration()
    {
        LowCpu = true;
        SimplifiedSearch = true;
        EnableAdminRecorder = false;
        EnableHodMonitoring = false;
        unpackUserSpace=true;
        LogLevel = LogLevel.Info;
        Mode = WorkingMode.Normal;
        DisableScreenshots = false;
        StopAgent = false;
        EnableAdminRecorder = false;
        // Initialized so the plugin checks can iterate without a null check when the JSON omits
        // it.
        dynamicSettings = new List<KeyValuePair<string, string>>();
    }

    [JsonProperty("logLevel")]
    public LogLevel LogLevel
    {
        get
        {
            return _logLevel;
        }
        set
        {
            _logLevel = value;
        }
    }
    [JsonProperty("workingMode")]
    public WorkingMode Mode { get; set; }

    [JsonProperty("disableAutoUpdate")]
    public bool DisableAutoUpdate { get; set; }

    [JsonProperty("disableScreenshots")]
    public bool DisableScreenshots { get; set; }

    [JsonProperty("disableLogSending")]
    public bool DisableLogSending { get; set; }

    [JsonProperty("hideTrayIcon")]
    public bool HideTrayIcon { get; set; }

    [JsonProperty("stopAgent")]
    public bool StopAgent { get; set; }

    [JsonProperty("lowCpu")] 
    public bool LowCpu { get; set; }

    [JsonProperty("simplifiedSearch")]
    public bool SimplifiedSearch { get; set; }

    [JsonProperty("enableAdminRecorder")]
    public bool EnableAdminRecorder { get; set; }    
    
    [JsonProperty("enableHodMonitoring")]
    public bool EnableHodMonitoring { get; set; }

    [JsonProperty("individualDashboardEnabled")]
    public bool IndividualDashboardEnabled { get; set; }
    
    [JsonProperty("hostsToExcludeFromUpdate")]
    public string HostsToExcludeFromUpdate { get; set; }
    
    [JsonProperty("hashCode")]
    public int hashCodeValue { get; set; }
    
    [JsonProperty("activateDisabledAgentAfterPcRestart")]
    public bool activateDisabledAgentAfterPcRestart { get; set; }
    
    [JsonProperty("enableDevTools")]
    public bool enableDevTools { get; set; }
    
    [JsonProperty("enableExtension")]
    public bool enableExtension { get; set; }
    
    [JsonProperty("unpackUserSpace")]
    public bool unpackUserSpace { get; set; }
    
    [JsonProperty("browserData")]
    public List<BrowserData> browserData { get; set; }
    
    [JsonProperty("dynamicSettings")]
    public List<KeyValuePair<string, string>> dynamicSettings { get; set; }

    [JsonProperty("manageBusinessAttributesInNativeApps")]
    public bool manageBusinessAttributesInNativeApps { get; set; }
    
    /// <summary>
    /// Compares only the listed settings; hashCodeValue, browserData and dynamicSettings are
    /// ignored.
    /// </summary>
    public bool Equals(GenericConfiguration obj)
    {
        return obj != null
               && obj.LogLevel == LogLevel
               && obj.Mode == Mode
               && obj.DisableAutoUpdate == DisableAutoUpdate
               && obj.DisableScreenshots == DisableScreenshots
               && obj.HideTrayIcon == HideTrayIcon
               && obj.StopAgent == StopAgent
               && obj.LowCpu == LowCpu
               && obj.SimplifiedSearch == SimplifiedSearch
               && obj.EnableAdminRecorder == EnableAdminRecorder
               && obj.EnableHodMonitoring == EnableHodMonitoring
               && obj.HostsToExcludeFromUpdate == HostsToExcludeFromUpdate
               && obj.IndividualDashboardEnabled == IndividualDashboardEnabled
               && obj.manageBusinessAttributesInNativeApps == manageBusinessAttributesInNativeApps
               && obj.activateDisabledAgentAfterPcRestart == activateDisabledAgentAfterPcRestart
               && obj.enableDevTools == enableDevTools
               && obj.enableExtension == enableExtension
               && obj.unpackUserSpace == unpackUserSpace;
    }

    /// <summary>
    /// If no dynamic setting key contains "PluginInstall", the default host rule decides; otherwise
    /// paramToFind must appear in some such setting's value. Throws if dynamicSettings is null.
    /// </summary>
    public static bool CheckInstallParamParameter(GenericConfiguration genericConfiguration, string paramToFind)
    {
        var settings = genericConfiguration.dynamicSettings;
        var defaultSettings = true;
        
        foreach (var setting in settings)
        {
            if (setting.Key.Contains("PluginInstall"))
                defaultSettings = false;
        }

        if (defaultSettings)
            return InstallDefaultHost(paramToFind);
        
        foreach (var setting in settings)
        {
            // Substring match: "ab" also matches a value of "xabx".
            if (setting.Key.Contains("PluginInstall") && setting.Value.Contains(paramToFind))
                return true;
        }

        return false;
    }
    
     public static bool CheckPluginInstall(GenericConfiguration genericConfiguration, string paramToFind)
    {
        // A missing configuration counts as allowing installation.
        if (genericConfiguration == null) 
            return true;
        foreach (var setting in genericConfiguration.dynamicSettings)
        {
            if (setting.Key.Contains("PluginInstall") && setting.Value.Contains(paramToFind))
                return true;
        }

        return false;
    }
    
    /// <summary>
    /// Default rule: anything containing "host" in any case is not installed, everything else is.
    /// </summary>
    private static bool InstallDefaultHost(string paramToFind)
    {
        if (paramToFind.IndexOf("host", System.StringComparison.CurrentCultureIgnoreCase) >= 0)
            return false;
        
        return true;
    }
    
    /// <summary>
    /// Hash is reference-based while Equals compares values, so two equal instances may hash
    /// differently.
    /// </summary>
    public override int GetHashCode()
    {
        return base.GetHashCode();
    }
}
