using System.Diagnostics;
using GarleVik;
using GarleVik.Models;
using Newtonsoft.Json.Linq;
using TalvaNor.Monitor.Proxy;
using Xunit;

namespace Program.Tests.TalvaNor
{
    /// <summary>
    /// Runs TalvaNor.exe as its start does, from &lt;root&gt;/periodicals/TalvaNor, against a local admin
    /// server; a process named explorer stands for the signed-in user.
    /// </summary>
    public class MonitorTests
    {
        private static string Parameters(int shippingSeconds, int port) =>
            "{\"enableMetricsCollection\":true,\"enableHmCpuUsagePercentPelvatorProcess\":true,\"enableHmMemoryUsagePercentPelvatorProcess\":true,\"enableHmCpuUsagePercentTop\":true," +
            "\"enableHmMemoryUsagePercent\":true,\"enableHmMemoryUsageGb\":true,\"enableHmMemoryUsageTop\":true," +
            "\"enableHmDiskUsagePercent\":true,\"enableHmDiskUsageTop\":true,\"enableHmNetworkUsageRound\":true," +
            "\"networkProcessesMonitorEnabled\":false,\"enableNetworkLatencyTest\":true,\"networkLatencyTestToolsIntervalMin\":1," +
            $"\"networkLatencyTestToolsAddresses\":\"tcp://127.0.0.1:{port};http://127.0.0.1:{port}/\"," +
            $"\"hmMetricsAgentDataShippingIntervalSeconds\":{shippingSeconds},\"hmMetricsAgentDataSamplingIntervalSeconds\":1,\"memberUuid\":\"uuid-1\"}}";

        private static Process Start(string file, string arguments, string workingDirectory = null) =>
            Process.Start(new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = workingDirectory ?? Directory.GetCurrentDirectory()
            });

        private static (Process User, string Work) Install(TestEnv env, string serverUrl)
        {
            env.Write(@"Users\Public\PelvatorCache\StaticNetwork.json", $"{{\"baseUrl\":\"{serverUrl}\",\"adminUrl\":\"{serverUrl}\"}}");
            env.Write("root/admin_config.json", "{\"metrics\":{\"threshold\":{\"cpu\":0,\"memory\":0,\"io\":0}}}");
            var explorer = Path.Combine(env.Root, "explorer");
            File.Copy("/bin/sleep", explorer);
            Start("chmod", $"+x {explorer}").WaitForExit();
            return (Start(explorer, "300"), Directory.CreateDirectory(Path.Combine(env.Root, "root/periodicals/TalvaNor")).FullName);
        }

        private static Process Monitor(string work) =>
            Start("mono", new Uri(typeof(global::TalvaNor.Pusher.PusherSingleton).Assembly.CodeBase).LocalPath, work);

        private static string Log(TestEnv env)
        {
            var logs = Path.Combine(env.Users, @"Public\PelvatorCache\logs");
            return string.Concat(Directory.Exists(logs) ? Directory.GetFiles(logs).Select(file =>
                new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)).ReadToEnd()) : new string[0]);
        }

        private static bool WaitFor(Func<bool> condition, int seconds = 60)
        {
            for (var i = 0; i < seconds * 4 && !condition(); i++) Thread.Sleep(250);
            return condition();
        }

        [Fact]
        public void CollectsTheMachinesFiguresAndShipsThemGzipped()
        {
            using var env = new TestEnv();
            var port = 0;
            using var server = new LocalServer((request, body) => (200, request.Url.AbsolutePath.StartsWith("/api/agent/parameters/") ? Parameters(2, port) : ""));
            port = new Uri(server.Url).Port;
            var (user, work) = Install(env, server.Url);
            // An agent application hosting a webview that holds 40 MB until its input closes.
            var host = Path.Combine(env.Root, "ElneNorHost");
            File.Copy("/bin/sh", host);
            File.Copy("/bin/sh", Path.Combine(env.Root, "msedgewebview2"));
            Start("chmod", $"+x {host} {env.Root}/msedgewebview2").WaitForExit();
            var script = env.Write("webview.sh", "x=$(head -c 40000000 /dev/zero | tr '\\0' x)\nread y\n");
            var webview = Process.Start(new ProcessStartInfo(host, $"-c \"{env.Root}/msedgewebview2 {script}; :\"") { UseShellExecute = false, RedirectStandardInput = true });
            var monitor = Monitor(work);
            var probed = $"http://127.0.0.1:{port}/\"";
            try
            {
                Assert.True(WaitFor(() => server.Requests.ToList().Any(r => r.Body.Contains(probed))), Log(env));
            }
            finally
            {
                monitor.Kill();
                user.Kill();
                webview.StandardInput.Close();
            }

            var shipped = server.Requests.ToList().First(r => r.Body.Contains(probed));
            Assert.Equal("/rest-proxy/api/agent/hm", shipped.Path);
            Assert.Equal("gzip", shipped.Headers["Content-Encoding"]);
            Assert.Equal("uuid-1", shipped.Headers["user-uuid"]);
            var metrics = JObject.Parse(shipped.Body)["metrics"].ToList();
            double Value(string type, string application) =>
                (double)metrics.First(m => (string)m["MetricType"] == type && (string)m["ApplicationName"] == application)["Value"];
            var df = Start("df", "-P -B1 /").StandardOutput.ReadToEnd().Split('\n')[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.InRange(Value("drive", "/"), long.Parse(df[2]) * 100 / long.Parse(df[1]) - 1, long.Parse(df[2]) * 100 / long.Parse(df[1]) + 1);
            var memTotalKb = double.Parse(File.ReadAllLines("/proc/meminfo")[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
            Assert.Equal(memTotalKb / 1024, Value("processes", "Total computer RAM"), 2);
            Assert.InRange(Value("processes", "Total"), 1, memTotalKb / 1024);
            Assert.Contains(metrics, m => (string)m["MetricType"] == "cpu" && (string)m["ResourceMetric"] == "top");
            Assert.InRange(Value("mem", "ElneNorHost"), 30, 1000);
            Assert.Contains(metrics, m => (string)m["MetricType"] == "mem" && (string)m["ResourceMetric"] == "top");
            Assert.InRange(Value("network_latency", $"http://127.0.0.1:{port}/"), 0, 10000);
            Assert.InRange(Value("network_latency", $"tcp://127.0.0.1:{port}"), 0, 5000);
            Assert.Contains($"Monitoring {Environment.UserName}: shipping every 2000 ms, sampling every 1000 ms", Log(env));
            Assert.Contains("\"IntervalShipping\": 2", File.ReadAllText(Path.Combine(work, "config.json")));
        }

        [Fact]
        public void ANewShippingIntervalEndsTheRunAndOfflineTheCachedParametersServe()
        {
            using var env = new TestEnv();
            var shipping = 2;
            var server = new LocalServer((request, body) => (200, request.Url.AbsolutePath.StartsWith("/api/agent/parameters/") ? Parameters(shipping, 1) : ""));
            var (user, work) = Install(env, server.Url);
            try
            {
                var monitor = Monitor(work);
                Assert.True(WaitFor(() => server.Requests.ToList().Any(r => r.Method == "POST")), Log(env));
                shipping = 3;
                Assert.True(monitor.WaitForExit(30_000), Log(env));
                Assert.Equal(1, monitor.ExitCode);
                Assert.Contains("Changes interval restart HM", Log(env));
                server.Dispose();

                monitor = Monitor(work);
                var kept = WaitFor(() => Log(env).Contains("kept for the next shipping"));
                monitor.Kill();
                Assert.True(kept, Log(env));
                Assert.Contains("Cannot fetch agent parameters", Log(env));
                Assert.Contains($"Monitoring {Environment.UserName}: shipping every 3000 ms, sampling every 1000 ms", Log(env));
            }
            finally
            {
                user.Kill();
            }
        }

        [Fact]
        public void TheProxyFileIsReadAtTheStart()
        {
            using var env = new TestEnv();
            typeof(JsonUtils).GetField("pelvatorCachePath", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, null);
            env.Write(@"Users\Public\PelvatorCache\Network\Network.json", "{\"Ip\":\"127.0.0.1\",\"Port\":3128}");
            new ProxyFileMonitor().Start();
            Assert.True(WaitFor(() => ProxyFileMonitor.currentProxySettings.Ip == "127.0.0.1", 10));
            Assert.Equal(3128, ProxyFileMonitor.currentProxySettings.Port);
        }
    }
}
