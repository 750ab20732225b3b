using System;
using System.IO;
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.FileSystem;
using GarleVik.Log;
using Microsoft.Win32.TaskScheduler;
using NorbeVo.Users;

namespace NorbeVo.Update
{
  /// <summary>
  /// The agent's scheduled tasks: the admin tasks, started at boot as SYSTEM (PelvatorAdmin runs
  /// the bootstrapper, SolreRo the PerfGuard), and each user's ZenveRa task, which starts the
  /// supervisor at the user's logon.
  /// </summary>
  public static class ScheduledTasks
  {
    private const string AdminTask = "PelvatorAdmin";
    private const string PerfGuardTask = "SolreRo";
    private const string UserTask = "ZenveRa";
    private const string SupervisorDir = @"\supervisor";
    private const string SupervisorExe = @"\BelsaVik.exe";

    /// <summary>
    /// registerTask (re)creates the admin tasks, registerTaskIfNeeded creates the missing ones.
    /// True once they are registered; false when neither flag is set or registering failed.
    /// </summary>
    public static bool RegisterAdminTasks(ILogger logger, bool registerTask, bool registerTaskIfNeeded, Config config)
    {
      if (!registerTask && !registerTaskIfNeeded)
      {
        return false;
      }

      try
      {
        var root = Directory.GetParent(Paths.GetRootPath()).ToString();
        using (var service = new TaskService())
        {
          foreach (var (name, workDir, exe) in new[]
                   {
                     (AdminTask, Path.Combine(root, "periodicals", "bootstrapper"), "PelvatorBootstrapper.exe"),
                     (PerfGuardTask, Path.Combine(root, "SolreRo"), "SolreRo.exe")
                   })
          {
            if (registerTask || service.GetTask(name) == null)
            {
              Register(service, name, Path.Combine(workDir, exe), null, workDir, new BootTrigger(), "SYSTEM", TaskLogonType.ServiceAccount, true);
              logger.Info($"Admin task registered: {name}");
            }
          }
        }

        return true;
      }
      catch (Exception e)
      {
        logger.Error($"Unable to register admin tasks: {e.Message}");
        return false;
      }
    }

    /// <summary>
    /// Creates the ZenveRa task of each user who has the supervisor installed and no such task.
    /// </summary>
    public static void RegisterUserTasks(ILogger logger, UsersMonitor usersMonitor, UpdateConfiguration config)
    {
      try
      {
        using (var service = new TaskService())
        {
          foreach (var user in usersMonitor.Users)
          {
            var name = $"{UserTask}_{user.UserName}";
            var workDir = user.AppDataPath + config.AppDataPath + SupervisorDir;
            if (service.GetTask(name) != null || !File.Exists(workDir + SupervisorExe))
            {
              continue;
            }

            Register(service, name, workDir + SupervisorExe, null, workDir, new LogonTrigger { UserId = user.UserNameWithDomain },
              user.UserNameWithDomain, TaskLogonType.InteractiveToken, true);
            logger.Info($"User task registered: {name}");
          }
        }
      }
      catch (Exception e)
      {
        logger.Error($"Unable to register user tasks: {e.Message}");
      }
    }

    public static void RunAdminTask(ILogger logger)
    {
      try
      {
        using (var service = new TaskService())
        {
          service.GetTask(AdminTask)?.Run();
        }
      }
      catch (Exception e)
      {
        logger.Error($"Unable to run {AdminTask}: {e.Message}");
      }
    }

    internal static void Register(TaskService service, string name, string exe, string arguments, string workDir, Trigger trigger,
      string userId, TaskLogonType logonType, bool enabled)
    {
      var definition = service.NewTask();
      definition.Triggers.Add(trigger);
      definition.Actions.Add(new ExecAction(exe, arguments, workDir));
      definition.Settings.Enabled = enabled;
      service.RootFolder.RegisterTaskDefinition(name, definition, TaskCreation.CreateOrUpdate, userId, null, logonType);
    }
  }
}
