/*
 * Holds the settings an updater run starts with: installer name, update mode, installer
 * configuration, publishing port, queue host and two task-registration flags. Values are set once
 * through a constructor and read back through getters, and no method changes them afterwards. As
 * an IListenerPublisherConfiguration it serves the publishing side only, since the subscription
 * port getter throws.
 */
using GarleVik.Configuration;
using GarleVik.Configuration.Installer;
using GarleVik.Log;
using NorbeVo.Mode;

namespace NorbeVo.Configuration;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;

public class UpdaterConfiguration : AssemblyLogConfiguration, IListenerPublisherConfiguration
{
  private readonly string _installerName;
  private readonly UpdateMode _updateMode;
  private readonly InstallerConfiguration _installerConfiguration;
  private uint _pubPort;
  private string _queueHost;
  private readonly bool _registerTask;
  private readonly bool _registerTasksIfNeeded;

  public UpdaterConfiguration(string installerName, UpdateMode updateMode, InstallerConfiguration installerConfiguration, uint pubPort, string queueHost, bool registerTask, bool registerTasksIfNeeded)
  {
    _installerName = installerName;
    _updateMode = updateMode;
    _installerConfiguration = installerConfiguration;
    _pubPort = pubPort;
    _queueHost = queueHost;
    _registerTask = registerTask;
    _registerTasksIfNeeded = registerTasksIfNeeded;
  }

  /// <summary>
  /// Sets only the name, mode and installer configuration, so the publishing port stays 0, the
  /// queue host null and both task flags false.
  /// </summary>
  public UpdaterConfiguration(string installerName, UpdateMode updateMode, InstallerConfiguration installerConfiguration)
  {
    _installerName = installerName;
    _updateMode = updateMode;
    _installerConfiguration = installerConfiguration;
  }

  public UpdateMode GetUpdateMode()
  {
    return _updateMode;
  }

  public InstallerConfiguration GetConfiguration()
  {
    return _installerConfiguration;
  }

  public string GetInstallerName()
  {
    return _installerName;
  }

  /// <summary>
  /// Throws NotSupportedException on every call, so callers of this configuration can use only the
  /// publishing port.
  /// </summary>
  public uint GetSubscriptionPort()
  {
    throw new NotSupportedException();
  }

  public uint GetPublishingPort()
  {
    return _pubPort;
  }

  public string GetQueueHost()
  {
    return _queueHost;
  }

  public bool GetRegisterTask()
  {
    return _registerTask;
  }

  public bool GetRegisterTaskIfNeeded()
  {
    return _registerTasksIfNeeded;
  }
}
