// Stand-in for the TaskScheduler package (Microsoft.Win32.TaskScheduler), continued: defining and
// registering a task, looking one up and running it, under the package's own names. A registered
// task is written to the same JSON store (program, arguments, working folder, account, enabled);
// triggers are accepted but not kept. Run hands the task to the schtasks stand-in, which starts it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskCreation
    {
        CreateOrUpdate = 6
    }

    public enum TaskLogonType
    {
        S4U = 2,
        InteractiveToken = 3,
        ServiceAccount = 5
    }

    public class ExecAction
    {
        public ExecAction(string path, string arguments = null, string workingDirectory = null)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    public abstract class Trigger
    {
    }

    public class BootTrigger : Trigger
    {
    }

    public class LogonTrigger : Trigger
    {
        public string UserId { get; set; }
    }

    public class ActionCollection : List<ExecAction>
    {
        public new ExecAction Add(ExecAction action)
        {
            base.Add(action);
            return action;
        }
    }

    public class TriggerCollection : List<Trigger>
    {
        public TTrigger Add<TTrigger>(TTrigger trigger) where TTrigger : Trigger
        {
            base.Add(trigger);
            return trigger;
        }
    }

    public class TaskSettings
    {
        public bool Enabled { get; set; } = true;
    }

    public class TaskDefinition
    {
        public ActionCollection Actions { get; } = new ActionCollection();
        public TriggerCollection Triggers { get; } = new TriggerCollection();
        public TaskSettings Settings { get; } = new TaskSettings();
    }

    public partial class TaskService
    {
        public TaskDefinition NewTask() => new TaskDefinition();

        /// <summary>
        /// The task at that path (a name alone is in the root folder), or null.
        /// </summary>
        public Task GetTask(string taskPath)
        {
            var path = taskPath.StartsWith(@"\") ? taskPath : @"\" + taskPath;
            var stored = TaskStore.Load().FirstOrDefault(task => string.Equals(task.Path, path, StringComparison.OrdinalIgnoreCase));
            return stored == null ? null : new Task(this, stored);
        }
    }

    public partial class TaskFolder
    {
        /// <summary>
        /// Writes the task under this folder, replacing one of the same name; the first action is
        /// the task's program.
        /// </summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId,
            string password = null, TaskLogonType logonType = TaskLogonType.S4U, string sddl = null)
        {
            var tasks = TaskStore.Load();
            var fullPath = Path.TrimEnd('\\') + @"\" + path;
            var existing = tasks.FirstOrDefault(task => string.Equals(task.Path, fullPath, StringComparison.OrdinalIgnoreCase));
            tasks.Remove(existing);
            var action = definition.Actions.First();
            var stored = new StoredTask
            {
                Path = fullPath,
                Enabled = definition.Settings.Enabled,
                Command = action.Path,
                Arguments = action.Arguments,
                WorkingDirectory = action.WorkingDirectory,
                UserId = userId,
                Pid = existing?.Pid ?? 0
            };
            tasks.Add(stored);
            TaskStore.Save(tasks);
            return new Task(TaskService, stored);
        }
    }

    public partial class Task
    {
        /// <summary>
        /// Starts the task now, as `schtasks /run` does.
        /// </summary>
        public void Run(params string[] parameters)
        {
            using (var schtasks = Process.Start(new ProcessStartInfo("schtasks", $"/run /tn \"{Path}\"") { UseShellExecute = false }))
            {
                schtasks.WaitForExit();
                if (schtasks.ExitCode != 0) throw new InvalidOperationException($"The task {Path} could not be run");
            }
        }
    }
}
