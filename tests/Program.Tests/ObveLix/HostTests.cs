using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using GarleVik.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.ObveLix
{
    /// <summary>
    /// ObveLix started as the browser starts it, in a process named ObveLix (a copy of mono under
    /// that name, so hosts find each other by name as on Windows), its stdin and stdout the browser's
    /// port. With TMPDIR=/ Mono can make the Chrome and Edge configuration pipes (94 and 92
    /// characters); the native-messaging pipes (95 to 98) are too long for its socket paths, so the
    /// browser-to-agent relay is not tested here.
    /// </summary>
    public class HostTests
    {
        private const string ChromeId = "mfjhecbpfpgaamljbngeepkpalfddabc";
        private const string EdgeId = "manadnkdekhhfjhdkgmhnpeknbanccgn";
        private static readonly string Exe = new Uri(typeof(global::ObveLix.MyHost).Assembly.CodeBase).LocalPath; // not the shadow copy
        private static readonly string Hash = StringUtils.Sha256Hash(Environment.UserDomainName + "\\" + Environment.UserName);

        private static Process Start(TestEnv env, string args)
        {
            var mono = Path.Combine(env.Root, "ObveLix");
            if (!File.Exists(mono)) File.Copy(Process.GetCurrentProcess().MainModule.FileName, mono);
            var info = new ProcessStartInfo(mono, $"\"{Exe}\" {args}") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            info.EnvironmentVariables["PUBLIC"] = Path.Combine(env.Users, "Public");
            info.EnvironmentVariables["TMPDIR"] = "/";
            info.EnvironmentVariables["HOME"] = env.Root;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        private static void Stop(Process host)
        {
            host.StandardInput.Close(); // the browser closes the port
            Assert.True(host.WaitForExit(20000));
        }

        private static string Log(TestEnv env, string id) =>
            string.Concat(Directory.GetFiles(Path.Combine(env.Users, "Public", "PelvatorCache", "logs"), $"extension_host_{id}_*.log")
                .Select(file => new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)).ReadToEnd()));

        private static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 200 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        private static int Count(string text, string part) => text.Split(new[] { part }, StringSplitOptions.None).Length - 1;

        [Fact]
        public void StartingForAnExtensionEndsItsOlderHostAndTakesThatBrowsersPipes()
        {
            using var env = new TestEnv();
            // A host that has ended and is not yet reaped: found by its name, its command line gone.
            var ended = Path.Combine(Directory.CreateDirectory(Path.Combine(env.Root, "ended")).FullName, "ObveLix");
            File.Copy("/bin/true", ended);
            using var reaper = Process.Start("/bin/sh", $"-c \"$0 & exec sleep 60\" {ended}");
            var older = Start(env, $"chrome-extension://{ChromeId}/");
            WaitFor(() => Directory.Exists(Path.Combine(env.Users, "Public", "PelvatorCache", "logs")) && Log(env, ChromeId).Contains("pipe wait"));
            var edge = Start(env, $"chrome-extension://{EdgeId}/ --parent-window=0");
            WaitFor(() => Log(env, EdgeId).Contains("pipe wait"));
            var host = Start(env, $"chrome-extension://{ChromeId}/");

            Assert.True(older.WaitForExit(20000));
            WaitFor(() => Count(Log(env, ChromeId), "pipe wait") == 2);
            Assert.False(edge.HasExited);
            Assert.Contains("Create named pipe: pelvator_edge_configuration_" + Hash, Log(env, EdgeId));
            Assert.Equal(2, Count(Log(env, ChromeId), "Create named pipe: pelvator_chrome_configuration_" + Hash));
            Stop(edge);
            Stop(host);
            reaper.Kill();
        }

        [Fact]
        public void AgentConfigurationReachesTheBrowserAsOneFramedMessageAndTextThatIsNoJsonIsSkipped()
        {
            using var env = new TestEnv();
            var host = Start(env, $"chrome-extension://{ChromeId}/");
            // The host's temp folder is /, so the agent names the pipe's socket by its full path.
            using var agent = new NamedPipeClientStream(".", "/CoreFxPipe_pelvator_chrome_configuration_" + Hash, PipeDirection.InOut);
            agent.Connect(20000);
            var browser = new BinaryReader(host.StandardOutput.BaseStream);
            string Push(string text)
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                agent.Write(bytes, 0, bytes.Length);
                agent.Flush();
                Thread.Sleep(500); // one message a read: the pipe has no framing of its own
                return text;
            }
            string Received()
            {
                var frame = Task.Run(() => Encoding.UTF8.GetString(browser.ReadBytes(browser.ReadInt32())));
                Assert.True(frame.Wait(20000));
                return frame.Result;
            }

            Assert.Equal(Push("{\"enableExtension\":true,\"text\":\"héllo ✓\"}"), Received());
            Push("not json");
            Assert.Equal(Push("{\"enableExtension\":false}"), Received());
            Assert.Contains("Cant process msg : not json", Log(env, ChromeId));
            Stop(host);
        }

        [Fact]
        public void RegisterWritesTheManifestAndTheBrowsersKeysAndUnregisterRemovesThem()
        {
            using var env = new TestEnv();
            var manifest = Path.Combine(Path.GetDirectoryName(Exe), "ai.pelvator.agent.json");
            var keys = new[] { "google/chrome", "microsoft/edge", "mozilla" }
                .Select(browser => Path.Combine(env.Root, ".mono/registry/CurrentUser/software", browser, "nativemessaginghosts/ai.pelvator.agent")).ToArray();
            int Run(string args)
            {
                var host = Start(env, args);
                Stop(host);
                return host.ExitCode;
            }

            try
            {
                Assert.Equal(0, Run("--register"));
                var json = JObject.Parse(File.ReadAllText(manifest));
                Assert.Equal(new[] { "ai.pelvator.agent", Exe, "stdio" }, new[] { "name", "path", "type" }.Select(field => (string)json[field]));
                Assert.Equal(new[] { $"chrome-extension://{ChromeId}/" }, json["allowed_origins"].Select(origin => (string)origin));
                Assert.All(keys, key => Assert.Contains(manifest, File.ReadAllText(Path.Combine(key, "values.xml"))));

                Assert.Equal(0, Run("--unregister"));
                Assert.All(keys, key => Assert.False(Directory.Exists(key)));
            }
            finally
            {
                File.Delete(manifest);
            }
        }
    }
}
