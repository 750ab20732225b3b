using System.Diagnostics;
using ElneNor;
using ElneNor.Communication;
using ElneNor.Extensions;
using GarleVik.Log;
using Xunit;

namespace Program.Tests.ElneNor
{
    /// <summary>
    /// Runs ElneNor.exe as installed, from &lt;root&gt;/periodicals/activator, on an Xvfb display of
    /// the test's own, with the admin-space network file pointing at a server on 127.0.0.1. The
    /// Cassia stand-in reads the sessions from `who`: here a script printing the sessions file.
    /// </summary>
    public class ActivatorTests : IDisposable
    {
        private readonly TestEnv _env = new TestEnv();
        private readonly LocalServer _server = new LocalServer((request, body) => (200,
            "{\"cpuThreshold\":20,\"calculationPeriodSec\":60,\"lowCpuFileSearchEnabled\":false,\"simplifiedFileSearchEnabled\":true}"));
        private readonly List<Process> _started = new();
        private readonly string _sessions;
        private readonly string _display;

        public ActivatorTests()
        {
            _env.Write("Users/Public/PelvatorCache/StaticNetwork.json", $"{{\"adminUrl\":\"{_server.Url}\",\"serverUrl\":\"{_server.Url}\"}}");
            _sessions = _env.Write("sessions", "alice\n");
            Run("chmod", "+x " + _env.Write("bin/who", $"#!/bin/sh\nwhile read u; do echo \"$u pts/0\"; done < {_sessions}\n")).WaitForExit();
            Directory.CreateDirectory(Path.Combine(_env.Users, "alice"));
            Directory.CreateDirectory(Path.Combine(_env.Users, "bob"));
            _display = ":" + Run("Xvfb", "-displayfd 1 -nolisten tcp", redirect: true).StandardOutput.ReadLine();
        }

        private Process Run(string file, string args, bool redirect = false)
        {
            var info = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = redirect,
                WorkingDirectory = Directory.CreateDirectory(Path.Combine(_env.Root, "root", "periodicals", "activator")).FullName,
            };
            info.EnvironmentVariables["PATH"] = Path.Combine(_env.Root, "bin") + ":" + info.EnvironmentVariables["PATH"];
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["DISPLAY"] = _display;
            var process = Process.Start(info);
            _started.Add(process);
            return process;
        }

        // CodeBase: xunit runs a shadow copy of the assemblies, without ElneNor's packages beside it.
        private Process Activator(string args, string runtime = "mono") =>
            Run(runtime, $"\"{new Uri(typeof(AppUtilityContext).Assembly.CodeBase).LocalPath}\" {args}");

        private string Log()
        {
            var logs = Path.Combine(_env.Users, "Public", "PelvatorCache", "logs");
            return Directory.Exists(logs) ? string.Concat(Directory.GetFiles(logs, "activator*.log").Select(File.ReadAllText)) : "";
        }

        private static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        public void Dispose()
        {
            foreach (var process in _started.Where(p => !p.HasExited)) process.Kill();
            _server.Dispose();
            _env.Dispose();
        }

        [Fact]
        public void StartsOnceAndLogsThePeriod()
        {
            // Windows names the process after ElneNor.exe; Mono after its runtime binary, so this
            // run uses a copy of the runtime named ElneNor.
            var runtime = Path.Combine(_env.Root, "bin", "ElneNor");
            File.Copy("/proc/self/exe", runtime);
            Run("chmod", "+x " + runtime).WaitForExit();
            Activator("--period 7", runtime);
            WaitFor(() => Log().Contains("Utility application started: [Execution period=420000 ms"));

            var second = Activator("--period 7", runtime);
            Assert.True(second.WaitForExit(30000));
            Assert.Equal(1, second.ExitCode);
            Assert.Contains("Activator already started", Log());
        }

        [Fact]
        public void FetchesThePerformanceGuardConfiguration()
        {
            Activator("");
            WaitFor(() => Log().Contains("Configuration changed. [CpuThreshold=20,CalculationPeriodSec=60], LowCpuFileSearchEnabled=False"));
            var get = _server.Requests.Single(r => r.Method == "GET");
            Assert.Equal("/api/agent/performance-guard/configuration", get.Path);
            Assert.Equal(Environment.MachineName, get.Headers["host-name"]);
        }

        [Fact]
        public void PostsTheExtensionsOfTheFirstUserWithOne()
        {
            _env.Write(@"Users/bob/AppData/Local/Google/Chrome/User Data/Default/Extensions/mfjhecbpfpgaamljbngeepkpalfddabc/1.2.3_0/manifest.json", "{\"version\":\"1.2.3\"}");
            _env.Write(@"Users/bob/AppData/Local/Google/Chrome/User Data/Default/Extensions/otherid/1.0/manifest.json", "{\"version\":\"9\"}");
            _env.Write(@"Users/bob/AppData/Roaming/Mozilla/Firefox/Profiles/x.default/extensions.json",
                "{\"addons\":[{\"id\":\"other@x\",\"version\":\"9\"},{\"id\":\"pelvator@pelvator.ai\",\"version\":\"2.0.1\"}]}");
            File.WriteAllText(_sessions, "alice\nbob\n");
            Activator("");
            WaitFor(() => _server.Requests.Any(r => r.Method == "POST"));
            var post = _server.Requests.Single(r => r.Method == "POST");
            Assert.Equal("/api/agent/status", post.Path);
            Assert.Equal("{\"userName\":\"bob\",\"extensions\":[{\"browser\":\"chrome\",\"extensionId\":\"mfjhecbpfpgaamljbngeepkpalfddabc\",\"version\":\"1.2.3\"}," +
                "{\"browser\":\"firefox\",\"extensionId\":\"pelvator@pelvator.ai\",\"version\":\"2.0.1\"}]}", post.Body);
        }

        [Fact]
        public void PostsAStatusAgainWhenItsPostFailed()
        {
            // The context's status loop calls SendStatus every five minutes; two calls stand for two rounds.
            _env.Write(@"Users/bob/AppData/Local/Google/Chrome/User Data/Default/Extensions/mfjhecbpfpgaamljbngeepkpalfddabc/1.2.3_0/manifest.json", "{\"version\":\"1.2.3\"}");
            var posts = 0;
            using var server = new LocalServer((request, body) => (++posts == 1 ? 500 : 200, ""));
            var provider = new ExtensionVersionProvider(new StatusReporter(server.Url), new PelvatorMainLogger());
            provider.SendStatus(new List<string> { "bob" });
            provider.SendStatus(new List<string> { "bob" });
            Assert.Equal(2, server.Requests.Count);
        }

        [Fact]
        public void WritesLogonAndLogoffEventsAfterTheFirstPoll()
        {
            Activator("");
            WaitFor(() => Log().Contains("Utility application started"));
            Thread.Sleep(2500);
            File.WriteAllText(_sessions, "bob\n");
            string Events(string user) => Path.Combine(_env.Users, user, "AppData", "Roaming", "ZenveRa", "PelvatorSystemEvents");
            WaitFor(() => Directory.Exists(Events("alice")) && Directory.Exists(Events("bob")));
            WaitFor(() => Directory.GetFiles(Events("alice")).Length == 1 && Directory.GetFiles(Events("bob")).Length == 1);
            Assert.Contains("{\"type\":\"SessionLogoff\"", File.ReadAllText(Directory.GetFiles(Events("alice")).Single()));
            Assert.Contains("\"user\":\"bob\"", File.ReadAllText(Directory.GetFiles(Events("bob")).Single()));
        }

        [Fact]
        public void RestoreLogsAndExitsWithOne()
        {
            var restore = Activator("--restore");
            Assert.True(restore.WaitForExit(30000));
            Assert.Equal(1, restore.ExitCode);
            Assert.Contains("Utility application started in restore mode", Log());
            Assert.DoesNotContain("Utility application started:", Log());
        }
    }
}
