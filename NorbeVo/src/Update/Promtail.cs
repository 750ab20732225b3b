using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarleVik;
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.FileSystem;
using GarleVik.Log;
using GarleVik.Models;
using Microsoft.Win32.TaskScheduler;
using YamlDotNet.RepresentationModel;
using User = NorbeVo.Users.User;

namespace NorbeVo.Update
{
  /// <summary>
  /// Each user's promtail, installed in &lt;AppData&gt;\Roaming\ZenveRa\logger: its configuration
  /// (the Windows events the server asks for, the user's name, the proxy) and its
  /// PelvatorPromtail task, started at the user's logon.
  /// </summary>
  public class Promtail
  {
    private const string TaskName = "PelvatorPromtail";
    private const string LoggerDir = @"\logger";
    private const string ConfigFile = "promtail_config.yaml";

    private readonly ILogger _logger;
    private readonly List<User> _users;
    private readonly UpdateConfiguration _config;
    private readonly NetworkUtils _networkUtils;
    // The hash of the settings last applied, by user: the server answers NotModified to it.
    private readonly Dictionary<string, string> _hashCodes = new Dictionary<string, string>();

    public Promtail(ILogger logger, List<User> users, UpdateConfiguration config, NetworkUtils networkUtils)
    {
      _logger = logger;
      _users = users;
      _config = config;
      _networkUtils = networkUtils;
    }

    /// <summary>
    /// Registers a user's task when it is missing, after a user-space update (mismatch), or when
    /// its state differs from the parameters: enabled unless they disable log sending. Without
    /// parameters nothing changes.
    /// </summary>
    public void UpdatePromtailScheduledTasks(GenericConfiguration agentParameters, bool mismatch)
    {
      if (agentParameters == null)
      {
        return;
      }

      try
      {
        using (var service = new TaskService())
        {
          foreach (var user in _users)
          {
            var loggerDir = user.AppDataPath + _config.AppDataPath + LoggerDir;
            var exe = Directory.Exists(loggerDir) ? Directory.GetFiles(loggerDir, "*.exe").OrderBy(file => file).LastOrDefault() : null;
            var name = $"{TaskName}_{user.UserName}";
            var task = service.GetTask(name);
            if (exe == null || task != null && !mismatch && task.Enabled == !agentParameters.DisableLogSending)
            {
              continue;
            }

            ScheduledTasks.Register(service, name, exe, $"-config.file={ConfigFile} -config.expand-env=true", loggerDir,
              new LogonTrigger { UserId = user.UserNameWithDomain }, user.UserNameWithDomain, TaskLogonType.InteractiveToken,
              !agentParameters.DisableLogSending);
            _logger.Info($"Promtail task registered: {name}, enabled {!agentParameters.DisableLogSending}");
          }
        }
      }
      catch (Exception e)
      {
        _logger.Error($"Unable to update promtail tasks: {e.Message}");
      }
    }

    /// <summary>
    /// Writes the Windows events query the server holds for each user into the user's
    /// configuration, when it changed since the last call.
    /// </summary>
    public void UpdateWindowsEventsInPromtailConf(List<User> users, string pelvatorAppDataDir, GenericConfiguration agentParameters)
    {
      if (agentParameters?.DisableLogSending == true)
      {
        return;
      }

      foreach (var user in users)
      {
        try
        {
          var path = ConfigPath(user, pelvatorAppDataDir);
          if (!File.Exists(path))
          {
            continue;
          }

          _hashCodes.TryGetValue(user.UserName, out var hashCode);
          var settings = _networkUtils.FetchPromtailSettings(user.UserName, hashCode);
          if (settings == null)
          {
            continue;
          }

          if (Files.ReplaceWindowsEventInYaml(path, settings.XpathQuery))
          {
            _logger.Info($"Promtail windows events updated for {user.UserName}");
          }

          _hashCodes[user.UserName] = settings.HashCode;
        }
        catch (Exception e)
        {
          _logger.Error($"Unable to update promtail windows events for {user.UserName}: {e.Message}");
        }
      }
    }

    /// <summary>
    /// Promtail runs with the environment expanded; the user name is written in, as the updater
    /// knows it and the environment it runs in does not.
    /// </summary>
    public void UpdateEnvVarsInPromtailConf(List<User> users, string pelvatorAppDataDir)
    {
      foreach (var user in users)
      {
        try
        {
          var path = ConfigPath(user, pelvatorAppDataDir);
          if (File.Exists(path))
          {
            Files.ReplaceInFile(path, new Dictionary<string, string> { { "${USERNAME}", user.UserName } });
          }
        }
        catch (Exception e)
        {
          _logger.Error($"Unable to update promtail environment for {user.UserName}: {e.Message}");
        }
      }
    }

    /// <summary>
    /// Points each client of the users' configurations at the agent's proxy, when one is set.
    /// </summary>
    public void SetPromtailProxy(List<User> users, string pelvatorAppDataDir)
    {
      var proxy = JsonUtils.GetJsonObject<PelvatorProxy>();
      if (proxy.Ip == null)
      {
        return;
      }

      foreach (var path in users.Select(user => ConfigPath(user, pelvatorAppDataDir)).Where(File.Exists))
      {
        var yaml = new YamlStream();
        using (var reader = File.OpenText(path))
        {
          yaml.Load(reader);
        }

        var root = (YamlMappingNode)yaml.Documents[0].RootNode;
        foreach (YamlMappingNode client in (YamlSequenceNode)root.Children[new YamlScalarNode("clients")])
        {
          client.Children[new YamlScalarNode("proxy_url")] = new YamlScalarNode($"http://{proxy.Ip}:{proxy.Port}");
        }

        using (var writer = File.CreateText(path))
        {
          yaml.Save(writer, false);
        }

        _logger.Info($"Promtail proxy set in {path}");
      }
    }

    private static string ConfigPath(User user, string pelvatorAppDataDir)
    {
      return user.AppDataPath + pelvatorAppDataDir + LoggerDir + @"\" + ConfigFile;
    }
  }
}
