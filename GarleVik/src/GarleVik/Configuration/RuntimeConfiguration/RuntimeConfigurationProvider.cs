using System;
using GarleVik.Log;
using GarleVik.Utils;

namespace GarleVik.Configuration.RuntimeConfiguration;

/// <summary>
/// Owns the live Config; reads go through LoadFromFile, which repairs a broken file from the backup
/// or defaults.
/// </summary>
public class RuntimeConfigurationProvider
{
    private const string NetworkStorage = "FILES";
    private readonly string _configFile;
    private readonly string _backupConfigFile;
    private readonly string _cmdParameters;

    private uint _subscriber;
    private uint _publisher;

    private Config _runtimeConfiguration;
    private Network _staticNetworkConfiguration;
    private ILogger _logger;
    private AppSpace _appSpace;

    public uint SubscriberPort => _subscriber;
    public uint PublisherPort => _publisher;
    
    public RuntimeConfigurationProvider(string configFile, string cmdParameters, ILogger logger, AppSpace appSpace)
    {
        _configFile = configFile;
        // Relative path, resolved against the current working directory rather than the config
        // file's folder.
        _backupConfigFile = "../configBackup.json";
        _cmdParameters = cmdParameters;
        _subscriber = 0;
        _publisher = 0;
        _logger = logger;
        _appSpace = appSpace;
       
        // Network config loads before the runtime config, and the runtime load may rewrite files
        // on disk.
        ReloadStaticNetworkConfig(appSpace);
        ReloadRuntimeConfiguration();
    }
    
    public Config RuntimeConfiguration
    {
        get
        {
            // Lazy reload only covers null; a cached config is not refreshed when the file
            // changes.
            if (_runtimeConfiguration == null)
            {
                ReloadRuntimeConfiguration();
            }

            return _runtimeConfiguration;
        }
    }

    /// <summary>
    /// Caches the first parse; a later call with the other space returns the cached object.
    /// </summary>
    public Network StaticNetworkConfiguration(AppSpace space)
    {
        if (space == AppSpace.Admin)
        {
            if (_staticNetworkConfiguration == null) _staticNetworkConfiguration = PathUtil.ParseAdminStaticNetwork();
        }
        else
        {
            if(_staticNetworkConfiguration == null) _staticNetworkConfiguration = PathUtil.ParseUserSpaceStaticNetwork(); 
        }

        return _staticNetworkConfiguration;
    }


    public void UpdatePorts(uint pub, uint sub)
    {
        _publisher = pub;
        _subscriber = sub;
        // Ports live in memory only; reloading does not write them.
        ReloadRuntimeConfiguration();
    }

    public string GetServerUrl()
    {
        // The check looks at the runtime config, not the network config, so the network file is
        // reread only while the runtime config is null.
        if (_runtimeConfiguration == null)
        {
            ReloadStaticNetworkConfig(_appSpace);
        }

        return _staticNetworkConfiguration.ServerUrl;
    }

    public string GetAdminUrl()
    {
        
        if (_runtimeConfiguration == null)
        {
            ReloadStaticNetworkConfig(_appSpace);
        }

        return _staticNetworkConfiguration.AdminUrl;
    }

    /// <summary>
    /// Order matters: write the main file, reload it, then copy what was just stored into the
    /// backup.
    /// </summary>
    public void StoreAndReload(GenericConfiguration genericConfiguration)
    {
        UpdateConfigurationFile(genericConfiguration);
        ReloadRuntimeConfiguration();
        SaveBackupConfigurationFile();
    }

    public void SaveBackupConfigurationFile()
    {
        // Re-reads from disk, so the backup gets whatever LoadFromFile resolves, including
        // defaults after a failure.
        Config runtimeConfig = LoadFromFile();
        ConfigurationParser.Serialize(_backupConfigFile, runtimeConfig);
    }

    public void UpdateConfigurationFile()
    {
        // Rewrites the file in normalized form; any error is swallowed.
        try
        {
            Config runtimeConfig = LoadFromFile();
            ConfigurationParser.Serialize(_configFile, runtimeConfig);
        }
        catch (Exception)
        {
        }
        
    }
    
    private void UpdateConfigurationFile(GenericConfiguration genericConfiguration)
    {
        Config runtimeConfig = LoadFromFile();
        runtimeConfig.GenericConfiguration = genericConfiguration;
        ConfigurationParser.Serialize(_configFile, runtimeConfig);
    }

    private void ReloadRuntimeConfiguration()
    {
        _runtimeConfiguration = LoadFromFile();
    }
    
    private void ReloadStaticNetworkConfig(AppSpace appSpace)
    {
        if (appSpace == AppSpace.Admin)
        {
            _staticNetworkConfiguration = PathUtil.ParseAdminStaticNetwork();
        }
        else
        {
            _staticNetworkConfiguration = PathUtil.ParseUserSpaceStaticNetwork(); 
        }
    }
    
    /// <summary>
    /// Fallback chain: main file, then backup (also restored to the main file), then defaults. A
    /// parse with null GenericConfiguration counts as broken.
    /// </summary>
    private Config LoadFromFile()
    {
        try
        {
            Config configResult = ConfigurationParser.Parse<Config>(_configFile);
            if (configResult != null && configResult.GenericConfiguration != null)
            {
                return configResult;
            }
        }
        catch (Exception)
        {
        }
        try
        {
            //Try to parse backup config file
            Config backupConfigResult = ConfigurationParser.Parse<Config>(_backupConfigFile);
            if (backupConfigResult != null && backupConfigResult.GenericConfiguration != null)
            {
                ConfigurationParser.Serialize(_configFile, backupConfigResult);
                return backupConfigResult;
            }
                
            //To be able to parse next time
            ConfigurationParser.Serialize(_configFile, new Config());
           
        
            return new Config();
                
        }
        catch
        {
            // If the backup cannot be read, both files are reset to defaults, losing the old
            // backup.
            ConfigurationParser.Serialize(_configFile, new Config());
            ConfigurationParser.Serialize(_backupConfigFile, new Config());
                
            return new Config();
        }
    }

    public void SetLogger(ILogger logger)
    {
        _logger = logger;
    }
}
