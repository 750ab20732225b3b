using System.Diagnostics;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Xunit;

namespace Program.Tests.EvdaVex
{
    /// <summary>
    /// Runs EvdaVex.exe as its callers do, against a users folder, a task store, registry keys and
    /// component processes (copies of sleep under the component's name) of the test's own.
    /// </summary>
    public sealed class Shell : IDisposable
    {
        public TestEnv Env { get; } = new TestEnv();
        private readonly List<(RegistryKey Root, string Path)> _keys = new();

        public Shell() => Environment.SetEnvironmentVariable("SCHTASKS_STORE", Path.Combine(Env.Root, "tasks.json"));

        public int Run(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvdaVex.exe");
            var info = new ProcessStartInfo("mono", $"\"{exe}\" {string.Join(" ", args)}") { UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using var process = Process.Start(info);
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>
        /// Stores the tasks, each running a program of its own (PelvatorPromtail_x runs bin/promtail,
        /// ZenveRa_x bin/ZenveRa), and starts those marked running.
        /// </summary>
        public void Tasks(params (string Name, bool Enabled, bool Running)[] tasks)
        {
            TaskStore.Save(tasks.Select(task => new StoredTask
            {
                Path = @"\" + task.Name, Enabled = task.Enabled, Arguments = "300",
                Command = Copy("bin/" + (task.Name.StartsWith("PelvatorPromtail") ? "promtail" : task.Name.Split('_')[0]))
            }).ToList());
            foreach (var task in tasks.Where(task => task.Running))
                Process.Start(new ProcessStartInfo("schtasks", $"/run /tn {task.Name}") { UseShellExecute = false }).WaitForExit();
        }

        public string[] Enabled() => new TaskService().AllTasks.Where(t => t.Enabled).Select(t => t.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();

        public string[] Stored() => new TaskService().AllTasks.Select(t => t.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Copies sleep to the path (relative to the root; it may hold a literal backslash) and runs it.
        /// </summary>
        public void Start(params string[] paths)
        {
            // One shell starts them and reaps each the moment it ends (its last sleep keeps it
            // waiting), so no ended process stays in the list, as on Windows.
            var files = string.Join(" ", paths.Select(path => $"\"{Env.Root}/{path}\""));
            Process.Start(new ProcessStartInfo("/bin/sh",
                $"-c \"for p; do mkdir -p \\\"${{p%/*}}\\\" && cp /bin/sleep \\\"$p\\\" && \\\"$p\\\" 300 & done; sleep 300 & wait\" sh {files}") { UseShellExecute = false });
            for (var i = 0; i < 50 && paths.Except(Alive()).Any(); i++) Thread.Sleep(100);
        }

        public void Script(string path, string body) =>
            Process.Start("chmod", "+x " + Env.Write(path, "#!/bin/sh\n" + body + "\n")).WaitForExit();

        private string Copy(string path)
        {
            var file = Path.Combine(Env.Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.Copy("/bin/sleep", file, true);
            return file;
        }

        /// <summary>
        /// The programs under the root that run, as paths relative to it.
        /// </summary>
        public string[] Alive() => Process.GetProcesses().Select(p =>
        {
            try { return p.MainModule.FileName; } catch (Exception) { return null; }
        }).Where(f => f != null && f.StartsWith(Env.Root + "/")).Select(f => f.Substring(Env.Root.Length + 1)).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Writes the value, or with value null only notes the key, for removal at the end.
        /// </summary>
        public void Key(RegistryKey root, string path, string name = null, string value = null)
        {
            _keys.Add((root, path));
            if (value != null)
                using (var key = root.CreateSubKey(path)) key.SetValue(name, value);
        }

        public string Value(string path, string name) => Registry.LocalMachine.OpenSubKey(path)?.GetValue(name) as string;

        public void Dispose()
        {
            foreach (var process in Process.GetProcesses())
            {
                try { if (process.MainModule.FileName.StartsWith(Env.Root + "/")) process.Kill(); } catch (Exception) { }
            }
            foreach (var (root, path) in _keys) root.DeleteSubKeyTree(path, false);
            Environment.SetEnvironmentVariable("SCHTASKS_STORE", null);
            Env.Dispose();
        }
    }

    public class ShellTests
    {
        private const string ChromeHost = @"SOFTWARE\Google\Chrome\NativeMessagingHosts\ai.pelvator.agent";
        private const string ChromeExtension = @"SOFTWARE\Wow6432Node\Google\Chrome\Extensions\mfjhecbpfpgaamljbngeepkpalfddabc";
        private const string EdgeExtension = @"SOFTWARE\Wow6432Node\Microsoft\Edge\Extensions\manadnkdekhhfjhdkgmhnpeknbanccgn";
        private const string RootKey = @"Software\Pelvator.AI\ZenveRa";

        [Fact]
        public void ForceStartClearsTheDisabledMarkRegistersTheHostAndRunsTheAdminTasks()
        {
            using var shell = new Shell();
            var mark = shell.Env.Write(@"Users\Public\PelvatorCache\AgentEnabled.json", "{\"enabled\":false}");
            shell.Tasks(("PelvatorAdmin", false, false), ("SolreRo", false, false), ("PelvatorPromtail_u", false, false));
            shell.Key(Registry.LocalMachine, ChromeHost);

            shell.Run("--pelvator-force-start");

            Assert.False(File.Exists(mark));
            Assert.Equal(new[] { "PelvatorAdmin", "SolreRo" }, shell.Enabled());
            Assert.Equal(new[] { "bin/PelvatorAdmin", "bin/SolreRo" }, shell.Alive());
            Assert.EndsWith("ai.pelvator.agent.json", shell.Value(ChromeHost, ""));
        }

        [Fact]
        public void AgentDisabledTurnsOffPerfGuardAndPromtailAndEnableTasksTurnsThemBackOn()
        {
            using var shell = new Shell();
            shell.Tasks(("PelvatorAdmin", true, false), ("SolreRo", true, false), ("PelvatorPromtail_u", true, false));
            shell.Start("bin/promtail", "bin/TalvaNor", "bin/BelsaVik");

            shell.Run("--pelvator-agent-disabled");
            Assert.Equal(new[] { "PelvatorAdmin" }, shell.Enabled());
            Assert.Equal(new[] { "bin/BelsaVik" }, shell.Alive());

            shell.Run("--pelvator-enable-tasks");
            Assert.Equal(new[] { "PelvatorAdmin", "PelvatorPromtail_u", "SolreRo" }, shell.Enabled());
            Assert.Equal(new[] { "bin/BelsaVik" }, shell.Alive());
        }

        /// <summary>
        /// Each stop variant leaves its own component alone: the bootstrapper its tasks and java, the
        /// updater itself, the user-space stops the admin tasks and PerfGuard.
        /// </summary>
        [Theory]
        [InlineData("--pelvator-stop", "Other", "Other,PelvatorAdmin,SolreRo", "bin/javaw")]
        [InlineData("--bootstrapper-stop", "Other,PelvatorAdmin,PelvatorPromtail_u,ZenveRa_u", "Other,PelvatorAdmin,PelvatorPromtail_u,SolreRo,ZenveRa_u",
            "Users/u/AppData/Roaming\\ZenveRa/javaw,bin/BelsaVik,bin/PelvatorAdmin,bin/PelvatorBootstrapper,bin/ZenveRa,bin/javaw")]
        [InlineData("--pelvator-user-stop-no-perf-guard", "Other,PelvatorAdmin,SolreRo", "Other,PelvatorAdmin,SolreRo", "bin/PelvatorAdmin,bin/SolreRo,bin/javaw")]
        [InlineData("--updater-stop-user", "Other,PelvatorAdmin,SolreRo", "Other,PelvatorAdmin,SolreRo", "bin/NorbeVo,bin/PelvatorAdmin,bin/javaw")]
        [InlineData("--updater-stop", "Other,PelvatorAdmin,PelvatorPromtail_u,SolreRo,ZenveRa_u", "Other,PelvatorAdmin,PelvatorPromtail_u,SolreRo,ZenveRa_u",
            "Users/u/AppData/Roaming\\ZenveRa/javaw,bin/BelsaVik,bin/NorbeVo,bin/ObveLix,bin/PelvatorAdmin,bin/PrivaRia,bin/ZenveRa,bin/javaw,bin/promtail")]
        public void StopEndsWhatItsVariantDoesNotSkip(string option, string enabled, string stored, string alive)
        {
            using var shell = new Shell();
            shell.Tasks(("PelvatorAdmin", true, true), ("SolreRo", true, true), ("ZenveRa_u", true, false), ("PelvatorPromtail_u", true, false), ("Other", true, false));
            shell.Start("bin/ElneNor", "bin/TalvaNor", "bin/promtail", "bin/PrivaRia", "bin/ObveLix", "bin/BelsaVik", "bin/NorbeVo",
                "bin/PelvatorBootstrapper", "bin/ZenveRa", "bin/javaw", "Users/u/AppData/Roaming\\ZenveRa/javaw");

            shell.Run(option);

            Assert.Equal(enabled, string.Join(",", shell.Enabled()));
            Assert.Equal(stored, string.Join(",", shell.Stored()));
            Assert.Equal(alive, string.Join(",", shell.Alive()));
        }

        [Fact]
        public void PromtailStartRunsEveryPromtailTaskAndPromtailStopEndsThem()
        {
            using var shell = new Shell();
            shell.Tasks(("PelvatorPromtail_a", false, false), ("PelvatorPromtail_b", false, false), ("Other", false, false));

            shell.Run("--promtail-start");
            Assert.Equal(new[] { "PelvatorPromtail_a", "PelvatorPromtail_b" }, shell.Enabled());
            Assert.Equal(new[] { "bin/promtail", "bin/promtail" }, shell.Alive());

            shell.Run("--promtail-stop");
            Assert.Empty(shell.Enabled());
            Assert.Empty(shell.Alive());
        }

        [Fact]
        public void UninstallRestoresThenRemovesTasksFilesAndRegistryEntries()
        {
            using var shell = new Shell();
            var install = Path.Combine(shell.Env.Root, "install");
            shell.Key(Registry.LocalMachine, RootKey, "Path", install);
            shell.Script(@"install\periodicals\activator\ElneNor.exe", $"echo \"$*\" > {shell.Env.Root}/restored");
            shell.Key(Registry.LocalMachine, ChromeExtension, "path", "x");
            shell.Key(Registry.LocalMachine, EdgeExtension, "path", "x");
            const string userHost = @"S-1-5-21-9-9-9-1001\Software\Google\chrome\NativeMessagingHosts\ai.pelvator.agent";
            shell.Key(Registry.Users, userHost, "", "x");
            shell.Key(Registry.Users, @"S-1-5-21-9-9-9-1001");
            var client = shell.Env.Write(@"Users\u\AppData\Roaming\ZenveRa\config.json", "{}");
            var kept = shell.Env.Write(@"Users\u\AppData\Roaming\Other\config.json", "{}");
            var cache = shell.Env.Write(@"Users\Public\PelvatorCache\StaticNetwork.json", "{}");
            shell.Tasks(("PelvatorAdmin", true, false), ("SolreRo", true, false), ("ZenveRa_u", true, false), ("Other", true, false));

            Assert.Equal(0, shell.Run("--uninstall", "--work-dir", install));

            Assert.Equal("--restore", File.ReadAllText(Path.Combine(shell.Env.Root, "restored")).Trim());
            Assert.Equal(new[] { "Other" }, shell.Stored());
            Assert.False(File.Exists(client) || File.Exists(cache) || Directory.Exists(install));
            Assert.True(File.Exists(kept));
            Assert.Null(Registry.LocalMachine.OpenSubKey(ChromeExtension));
            Assert.Null(Registry.LocalMachine.OpenSubKey(EdgeExtension));
            Assert.Null(Registry.Users.OpenSubKey(userHost));
        }

        /// <summary>
        /// NorbeVo's updater asks for the update with --work-dir; the no-PerfGuard start updates
        /// the same way and then runs only the admin task.
        /// </summary>
        [Theory]
        [InlineData("--update-userspace --work-dir /opt/agent")]
        [InlineData("--pelvator-start-no-perf-guard")]
        public void UserSpaceUpdateWritesTheServerUrlIntoEveryPromtailConfig(string option)
        {
            using var shell = new Shell();
            shell.Env.Write($@"Users\{Environment.UserName}\AppData\Roaming\ZenveRa\StaticNetwork.json", "{\"serverUrl\":\"http://127.0.0.1:1/srv\"}");
            var first = shell.Env.Write(@"Users\a\AppData\Roaming\ZenveRa\logger\promtail_config.yaml", "url: @ServerUrl@/push");
            var second = shell.Env.Write(@"Users\b\AppData\Roaming\ZenveRa\logger\promtail_config.yaml", "url: @ServerUrl@/push");
            shell.Tasks(("PelvatorAdmin", false, false), ("SolreRo", false, false));

            Assert.Equal(0, shell.Run(option));
            Assert.Equal("url: http://127.0.0.1:1/srv/push", File.ReadAllText(first));
            Assert.Equal("url: http://127.0.0.1:1/srv/push", File.ReadAllText(second));
            Assert.Equal(option.StartsWith("--update-userspace") ? new string[0] : new[] { "PelvatorAdmin" }, shell.Enabled());
        }

        [Fact]
        public void ProxyWithoutASystemProxyDropsTheStoredOneAndFallsThroughToForceReset()
        {
            using var shell = new Shell();
            var stored = shell.Env.Write(@"Users\Public\PelvatorCache\Network\Network.json", "{\"Ip\":\"10.0.0.1\",\"Port\":3128}");
            var work = Directory.CreateDirectory(Path.Combine(shell.Env.Root, "work")).FullName;

            shell.Run("--proxy", "--force-reset", "--work-dir", $"\"\\\"{work}\\\"\"");

            Assert.False(File.Exists(stored));
            Assert.True(File.Exists(Path.Combine(work, "restart")));
        }

        [Fact]
        public void ACommandThatFailsEndsWithAFailureCode()
        {
            using var shell = new Shell();
            Assert.NotEqual(0, shell.Run("--force-reset", "--work-dir", Path.Combine(shell.Env.Root, "missing")));
        }

        [Fact]
        public void RegisterTaskRunsTheUpdatersRegistrationAndAddsOnlyTheChosenPlugins()
        {
            using var shell = new Shell();
            var install = Path.Combine(shell.Env.Root, "install");
            shell.Key(Registry.LocalMachine, RootKey, "Path", install);
            shell.Script(@"install\periodicals\updater\NorbeVo.exe", $"echo \"$* in $(pwd)\" > {shell.Env.Root}/registered");
            shell.Key(Registry.LocalMachine, ChromeExtension);
            shell.Key(Registry.LocalMachine, EdgeExtension);

            shell.Run("--register-task", "--chrome-ext", "1", "--edge-ext", "0", "--work-dir", "/opt/agent");

            Assert.Equal($"--register-task in {install}/periodicals/updater", File.ReadAllText(Path.Combine(shell.Env.Root, "registered")).Trim());
            Assert.Equal(@"/opt/agent\Plugins\PELVATOR-ai.crx", shell.Value(ChromeExtension, "path"));
            Assert.Equal("2025.3.101", shell.Value(ChromeExtension, "version"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(EdgeExtension));
        }
    }
}
