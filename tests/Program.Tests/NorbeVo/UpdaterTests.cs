using System.CodeDom.Compiler;
using System.Diagnostics;
using GarleVik.Configuration;
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.FileSystem;
using GarleVik.Log;
using GarleVik.Utils;
using GarleVik.Version;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NorbeVo.Registry;
using NorbeVo.Update;
using NorbeVo.Users;
using Xunit;
using VersionInstalled = NorbeVo.Configuration.VersionInstalled.VersionInstalled;

namespace Program.Tests.NorbeVo
{
    public class UpdaterTests
    {
        private const string Installer = "Pelvator_Agent_02.00.01.zip";
        private const string FirefoxPolicy = @"SOFTWARE\Policies\Mozilla\Firefox\Extensions\Install";

        /// <summary>
        /// The install layout: &lt;root&gt;\admin_config.json, the updater in
        /// &lt;root&gt;\periodicals\updater, the static network file, a task store; an old installer.
        /// </summary>
        private static string Layout(TestEnv env, string serverUrl)
        {
            var updaterDir = Directory.CreateDirectory(Path.Combine(env.Root, "root", "periodicals", "updater")).FullName;
            File.Copy(typeof(Updater).Assembly.Location, Path.Combine(updaterDir, "NorbeVo.exe"));
            env.Write("root/admin_config.json", "{}");
            env.Write("root/Pelvator_Agent_0.9.0.zip", "old");
            env.Write("root/notes.txt", "kept");
            env.Write("Users/Public/PelvatorCache/StaticNetwork.json",
                $"{{\"adminUrl\":\"{serverUrl}\",\"serverUrl\":\"{serverUrl}\",\"baseUrl\":\"{serverUrl}/base\"}}");
            Environment.SetEnvironmentVariable("SCHTASKS_STORE", Path.Combine(env.Root, "tasks.json"));
            return updaterDir;
        }

        private static string[] TaskPaths(TestEnv env) =>
            JArray.Parse(File.ReadAllText(Path.Combine(env.Root, "tasks.json"))).Select(task => (string)task["path"]).ToArray();

        /// <summary>
        /// ann signed in, as `who` lists her, with a profile; the powershell and shutdown stand-ins log
        /// under env. Returns the variables it replaced.
        /// </summary>
        private static Dictionary<string, string> SignIn(TestEnv env)
        {
            Directory.CreateDirectory(Path.Combine(env.Users, "ann", "AppData"));
            var who = env.Write("bin/who", "#!/bin/sh\necho 'ann      pts/1        2026-01-01 10:00'\n");
            Process.Start("chmod", "+x " + who).WaitForExit();
            var saved = new[] { "PATH", "POWERSHELL_LOG", "SHUTDOWN_LOG" }.ToDictionary(name => name, Environment.GetEnvironmentVariable);
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(who) + ":" + saved["PATH"]);
            Environment.SetEnvironmentVariable("POWERSHELL_LOG", Path.Combine(env.Root, "powershell.log"));
            Environment.SetEnvironmentVariable("SHUTDOWN_LOG", Path.Combine(env.Root, "shutdown.log"));
            return saved;
        }

        [Fact]
        public void RegisterTask_RegistersTheAdminTasksAndExits()
        {
            using var env = new TestEnv();
            var updaterDir = Layout(env, "http://127.0.0.1:9");
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll").Append(typeof(Updater).Assembly.Location + ".config"))
                File.Copy(file, Path.Combine(updaterDir, Path.GetFileName(file)));

            // Help alone runs no pass.
            using var help = Process.Start(new ProcessStartInfo("mono", "NorbeVo.exe --help") { WorkingDirectory = updaterDir, UseShellExecute = false });
            Assert.True(help.WaitForExit(120000));
            Assert.Equal(0, help.ExitCode);
            Assert.True(File.Exists(Path.Combine(env.Root, "root", "Pelvator_Agent_0.9.0.zip")));

            using var updater = Process.Start(new ProcessStartInfo("mono", "NorbeVo.exe --register-task --config {}")
                { WorkingDirectory = updaterDir, UseShellExecute = false });
            Assert.True(updater.WaitForExit(120000));

            Assert.Equal(0, updater.ExitCode);
            Assert.Equal(new[] { @"\PelvatorAdmin", @"\SolreRo" }, TaskPaths(env));
            Assert.False(File.Exists(Path.Combine(env.Root, "root", "Pelvator_Agent_0.9.0.zip")));
            Assert.True(File.Exists(Path.Combine(env.Root, "root", "notes.txt")));
        }

        [Fact]
        public void RegisterAdminTasks_NeedsAFlag_AndIfNeededKeepsTheTasksThere()
        {
            using var env = new TestEnv();
            var store = Path.Combine(env.Root, "tasks.json");
            Environment.SetEnvironmentVariable("SCHTASKS_STORE", store);
            var logger = new PelvatorMainLogger();

            Assert.False(ScheduledTasks.RegisterAdminTasks(logger, false, false, new Config()));
            Assert.False(File.Exists(store));

            File.WriteAllText(store, "[{\"path\":\"\\\\SolreRo\",\"enabled\":false,\"command\":\"old.exe\"}]");
            Assert.True(ScheduledTasks.RegisterAdminTasks(logger, false, true, new Config()));
            Assert.Equal(new[] { @"\SolreRo", @"\PelvatorAdmin" }, TaskPaths(env));
            Assert.Equal("old.exe", (string)JArray.Parse(File.ReadAllText(store))[0]["command"]);

            Assert.True(ScheduledTasks.RegisterAdminTasks(logger, true, false, new Config()));
            var solreRo = JArray.Parse(File.ReadAllText(store)).Single(task => (string)task["path"] == @"\SolreRo");
            Assert.EndsWith("SolreRo.exe", (string)solreRo["command"]);
            Assert.True((bool)solreRo["enabled"]);
        }

        [Fact]
        public void UpdatePass_StopsWhenTheAgentIsDisabled_ElseInstallsTheUserSpaceAndUpdatesItself_AndRemovesTheFirefoxAddOnWhenSwitchedOff()
        {
            using var env = new TestEnv();
            // The installer: a user space whose programs and processor carry its version.
            var versioned = Path.Combine(env.Root, "v.exe");
            var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = versioned },
                "[assembly: System.Reflection.AssemblyInformationalVersion(\"02.00.01\")] class P { static void Main() { } }");
            Assert.Empty(compiled.Errors);
            foreach (var exe in new[] { "recorder/ZenveRa.exe", "supervisor/BelsaVik.exe", "PrivaRia/PrivaRia.exe" })
                File.Copy(versioned, env.Write("installer/user_files/" + exe, ""), true);
            env.Write("installer/user_files/processor/pelvator-processor/META-INF/MANIFEST.MF", "Build-Number: 2.0.1\n");
            env.Write("installer/user_files/logger/promtail-2.exe", "x");
            env.Write("installer/user_files/logger/promtail_config.yaml",
                "clients:\n- url: x\nscrape_configs:\n- job_name: ${COMPUTERNAME}_windows\n  windows_events:\n    xpath_query: '*'\n    labels:\n      user: ${USERNAME}\n");
            var zip = Path.Combine(env.Root, Installer);
            new FastZip().CreateZip(zip, Path.Combine(env.Root, "installer"), true, null);
            var checksum = Files.CalculateChecksum(zip);

            var parameters = "{\"enableExtension\":true,\"dynamicSettings\":[{\"Key\":\"PluginInstall\",\"Value\":\"Host\"}]}";
            using var server = new LocalServer((request, _) => request.Url.AbsolutePath switch
            {
                var path when path.StartsWith("/api/agent/parameters/") => (200, parameters),
                var path when path.StartsWith("/api/agent/installers/") =>
                    (200, $"{{\"downloadUrl\":\"http://{request.Url.Authority}/files/{Installer}\",\"version\":\"02.00.01\",\"checksum\":\"{checksum}\"}}"),
                var path when path.StartsWith("/api/agent/promtail-settings/") => (200, "{\"hashCode\":\"h1\",\"xpathQuery\":\"Application!*\"}"),
                _ => (200, "{}")
            });
            server.Files["/files/" + Installer] = File.ReadAllBytes(zip);
            var updaterDir = Layout(env, server.Url);
            var saved = SignIn(env);
            var cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(updaterDir);
            try
            {
                // As Program.Main joins them.
                PelvatorMainLogger.ConfigureLogger(Path.Combine(env.Users, "Public", "updater.log"));
                var logger = new PelvatorMainLogger();
                VersionProvider.Construct(FileVersionInfo.GetVersionInfo(typeof(Updater).Assembly.Location).ProductVersion);
                PluginInstaller.Init(logger);
                var usersMonitor = new UsersMonitor(logger);
                var network = PathUtil.ParseAdminStaticNetwork();
                var updater = new Updater(ConfigurationParser.Parse<Config>("../../admin_config.json"), network.AdminUrl, network.ServerUrl,
                    network.BaseUrl, logger, usersMonitor.Users, network.Storage, usersMonitor);
                bool Pass()
                {
                    updater.cleanAgentWithOldVersions();
                    usersMonitor.GetUserPathsToInstall();
                    return updater.PrepareUpdate();
                }

                var agentEnabled = env.Write("Users/Public/PelvatorCache/AgentEnabled.json", "false");
                Assert.False(Pass());
                Assert.Contains(server.Requests, r => r.Path == "/api/agent/organization-members/ids/ann");
                Assert.DoesNotContain(server.Requests, r => r.Path.StartsWith("/api/agent/parameters/"));

                File.Delete(agentEnabled);
                Assert.True(Pass());

                Assert.Contains("\"ann\"", File.ReadAllText("config.json"));
                var policy = Registry.LocalMachine.OpenSubKey(FirefoxPolicy);
                Assert.Contains(policy.GetValueNames(), name => ((string)policy.GetValue(name)).EndsWith("PELVATOR-ai-firefox.xpi"));
                var zenveRa = Path.Combine(env.Users, "ann", "AppData", "Roaming", "ZenveRa");
                Assert.Equal("{\"version\":\"020001\"}", File.ReadAllText(Path.Combine(zenveRa, "version_installed.json")));
                Assert.True(File.Exists(Path.Combine(zenveRa, "supervisor", "BelsaVik.exe")));
                var promtail = File.ReadAllText(Path.Combine(zenveRa, "logger", "promtail_config.yaml"));
                Assert.Contains("Application!*", promtail);
                Assert.Contains("user: ann", promtail);
                Assert.Contains(@"\PelvatorPromtail_ann", TaskPaths(env));
                Assert.Contains(@"\ZenveRa_ann", TaskPaths(env));
                Assert.Contains($"\"base-url\":\"{server.Url}/base\"", File.ReadAllText("../../installer_config.json"));
                Assert.Contains($"Update '{Installer}'", File.ReadAllText(Path.Combine(env.Root, "powershell.log")));
                Assert.Contains("shutdown /r", File.ReadAllText(Path.Combine(env.Root, "shutdown.log")));

                // Switched off: the add-on leaves the user's standard Firefox profile.
                env.Write("Users/ann/AppData/Roaming/Mozilla/Firefox/profiles.ini", "[Profile0]\nIsRelative=1\nPath=Profiles/x.default\n");
                var extensions = env.Write("Users/ann/AppData/Roaming/Mozilla/Firefox/Profiles/x.default/extensions.json",
                    "{\"addons\":[{\"id\":\"pelvator@pelvator.ai\"},{\"id\":\"other@x\"}]}");
                var xpi = env.Write("Users/ann/AppData/Roaming/Mozilla/Firefox/Profiles/x.default/extensions/pelvator@pelvator.ai.xpi", "x");
                parameters = "{\"enableExtension\":false}";
                Pass();
                Assert.Equal(new[] { "other@x" }, JObject.Parse(File.ReadAllText(extensions))["addons"].Select(addon => (string)addon["id"]));
                Assert.False(File.Exists(xpi));
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
                foreach (var pair in saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
                Serilog.Log.CloseAndFlush();
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Wow6432Node\Google\Chrome\Extensions\mfjhecbpfpgaamljbngeepkpalfddabc", false);
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Wow6432Node\Microsoft\Edge\Extensions\manadnkdekhhfjhdkgmhnpeknbanccgn", false);
                Registry.LocalMachine.DeleteSubKeyTree(FirefoxPolicy, false);
                RegistryUtil.RemoveNativeHostFromRegistry(null);
            }

            Assert.Contains(@"Native host registered: SOFTWARE\Google\Chrome\",
                File.ReadAllText(Directory.GetFiles(Path.Combine(env.Users, "Public"), "updater*.log").Single()));
        }

        [Fact]
        public void UpdatePass_StopsAtAnInstallerThatDoesNotUnzip_AFailedDownloadGivesNoFile_AndTheMarkersStoreAgain()
        {
            using var env = new TestEnv();
            const string url = "http://127.0.0.1:9";
            var updaterDir = Layout(env, url);
            env.Write("root/" + Installer, "cut short");
            var saved = SignIn(env);
            var cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(updaterDir);
            try
            {
                var logger = new PelvatorMainLogger();
                PluginInstaller.Init(logger);
                var usersMonitor = new UsersMonitor(logger);
                usersMonitor.GetUserPathsToInstall();
                var updater = new Updater(ConfigurationParser.Parse<Config>("../../admin_config.json"), url, url, url, logger, usersMonitor.Users, null, usersMonitor);

                Assert.False(updater.PrepareUpdate());
                Assert.False(File.Exists(Path.Combine(env.Root, "shutdown.log")));
                Assert.Null(new NetworkUtils(url, logger, null).Download(env.Root + "/", url + "/" + Installer));
                var installed = new VersionInstalled { Version = "020001" };
                installed.Store(env.Root, true);
                installed.Store(env.Root, true);
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
                foreach (var pair in saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            }
        }
    }
}
