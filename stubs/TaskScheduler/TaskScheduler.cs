// Stand-in for the TaskScheduler package (Microsoft.Win32.TaskScheduler, Windows' Task Scheduler),
// which throws under Mono: only the members the program calls, under the package's own names.
// The tasks live in one JSON store shared with the schtasks stand-in (stubs/bin/schtasks): the
// file named by %SCHTASKS_STORE%, else <temp>/schtasks/tasks.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Microsoft.Win32.TaskScheduler
{
    /// <summary>
    /// One stored task: its path (\Folder\Name), state and program.
    /// </summary>
    public class StoredTask
    {
        [JsonProperty("path")] public string Path { get; set; }
        [JsonProperty("enabled")] public bool Enabled { get; set; } = true;
        [JsonProperty("command")] public string Command { get; set; }
        [JsonProperty("arguments")] public string Arguments { get; set; }
        [JsonProperty("workingDirectory")] public string WorkingDirectory { get; set; }
        [JsonProperty("userId")] public string UserId { get; set; }
        [JsonProperty("pid")] public int Pid { get; set; }
    }

    public static class TaskStore
    {
        public static string FilePath =>
            Environment.GetEnvironmentVariable("SCHTASKS_STORE") is string path && path.Length > 0
                ? path
                : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "schtasks", "tasks.json");

        public static List<StoredTask> Load() =>
            File.Exists(FilePath) ? JsonConvert.DeserializeObject<List<StoredTask>>(File.ReadAllText(FilePath)) ?? new List<StoredTask>() : new List<StoredTask>();

        public static void Save(List<StoredTask> tasks)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(tasks, Formatting.Indented));
        }

        internal static string FolderOf(string path) => path.Substring(0, path.LastIndexOf('\\') + 1);

        internal static string NameOf(string path) => path.Substring(path.LastIndexOf('\\') + 1);
    }

    public partial class TaskService : IDisposable
    {
        public TaskFolder RootFolder => new TaskFolder(this, @"\");

        /// <summary>
        /// Every task of every folder.
        /// </summary>
        public IEnumerable<Task> AllTasks => TaskStore.Load().Select(stored => new Task(this, stored)).ToList();

        public void Dispose()
        {
        }
    }

    public partial class TaskFolder
    {
        private readonly TaskService _service;

        internal TaskFolder(TaskService service, string path)
        {
            _service = service;
            Path = path;
        }

        public string Path { get; }

        public TaskService TaskService => _service;

        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            var tasks = TaskStore.Load();
            var removed = tasks.RemoveAll(task => string.Equals(task.Path, Path + name, StringComparison.OrdinalIgnoreCase));
            if (removed == 0 && exceptionOnNotExists) throw new FileNotFoundException("The task does not exist", name);
            TaskStore.Save(tasks);
        }
    }

    public partial class Task
    {
        internal Task(TaskService service, StoredTask stored)
        {
            TaskService = service;
            Stored = stored;
        }

        internal StoredTask Stored { get; }

        public TaskService TaskService { get; }

        public string Name => TaskStore.NameOf(Stored.Path);

        public string Path => Stored.Path;

        public bool Enabled => Stored.Enabled;

        public TaskFolder Folder => new TaskFolder(TaskService, TaskStore.FolderOf(Stored.Path));
    }
}
