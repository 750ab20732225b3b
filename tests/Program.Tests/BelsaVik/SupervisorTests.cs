using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.IO.Pipes;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using BelsaVik;
using BelsaVik.Communication.NamedPipes;
using BelsaVik.Configuration;
using BelsaVik.Configuration.Remote;
using BelsaVik.LogManager.Service;
using BelsaVik.Notifications.Service;
using BelsaVik.Package;
using BelsaVik.Status;
using BelsaVik.Ui.Tray;
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.Log;
using GarleVik.Utils;
using ReactiveUI;
using Xunit;

namespace Program.Tests.BelsaVik
{
    /// <summary>
    /// The supervisor's services joined as SupervisorApp.OnStartup joins them, without its WPF parts
    /// (the Application, the Pelvator Center, the popups: notifications are snoozed, so none opens).
    /// They live on a thread of their own running its dispatcher, as on the UI thread. One for all
    /// the tests, as the status pipes it opens are the process's; the tests' folder is its
    /// install\supervisor, the workers (one small native program) beside it in the parent folder.
    /// </summary>
    public sealed class Supervisor : IDisposable
    {
        public readonly TestEnv Env = new();
        public readonly LocalServer Server;
        public readonly string Install = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        public readonly List<string> Queries = new(), Statuses = new();
        public string Generic;
        public int Code = 200;
        public ILogger Logger;
        public NotificationService Notifications;
        public SupervisorConfiguration Config;
        public SystemStatusProvider Status;
        public RemoteConfigurationListener Listener;
        public PackageManager Packages;
        public Dispatcher Ui;
        public readonly StreamWriter ProcessorPipe, RecorderPipe;
        private readonly string _cwd = Environment.CurrentDirectory;
        private static readonly string[] Written = { "recorder", "PrivaRia", "zulu21.38.21-ca-jre21.0.5-win_x64", "processor", "logs", "config.json", "configBackup.json", "pid.txt" };

        public Supervisor()
        {
            Generic = Parameters(false, 5);
            Server = new LocalServer((request, body) =>
            {
                var path = request.Url.AbsolutePath;
                lock (Queries) Queries.Add(request.Url.PathAndQuery);
                if (path.StartsWith("/api/agent/parameters/")) return (Code, Generic);
                if (path == "/api/agent/agent-notification/id/A1")
                    return (200, "[{\"id\":\"n1\",\"title\":\"Hello\",\"message\":\"First\",\"timestamp\":\"" + DateTime.UtcNow.ToString("o") + "\",\"type\":\"Warning\"}]");
                if (path == "/config/api/agent/agent-ai-snapshot/id/M1") return (200, "{\"notificationSnapshot\":\"Tip\",\"date\":\"2024-05-01T10:00:00Z\"}");
                return (200, "{}");
            });
            Env.Write($"Users/{Environment.UserName}/AppData/Roaming/ZenveRa/StaticNetwork.json",
                $"{{\"baseUrl\":\"{Server.Url}\",\"serverUrl\":\"{Server.Url}\",\"adminUrl\":\"{Server.Url}\"}}");
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            File.WriteAllText("NotificationSettings.json", "{\"SnoozedTo\":\"" + DateTime.UtcNow + "\",\"SnoozePermanent\":true,\"NotificationsEnabled\":true}");
            // The workers: one small native program (Mono finds native processes by file name, as
            // Windows does) that writes its pid to pid.txt in its folder and waits; the recorder and
            // PrivaRia (fewer arguments than Java) first log more than their output pipes hold.
            var worker = Env.Write("worker.c", "#include <stdio.h>\n#include <unistd.h>\nint main(int argc, char **argv) { " +
                "for (int i = 0; argc < 4 && i < 100000; i++) { puts(\"log line\"); fputs(\"log line\\n\", stderr); } FILE *f = fopen(\"pid.txt\", \"w\"); " +
                "fprintf(f, \"%d\", getpid()); fclose(f); for (;;) pause(); }\n");
            Process.Start("cc", $"-o {worker}.exe {worker}").WaitForExit();
            foreach (var exe in new[] { @"recorder/ZenveRa.exe", "PrivaRia/PrivaRia.exe", "zulu21.38.21-ca-jre21.0.5-win_x64/bin/javaw.exe" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Install, exe)));
                File.Copy(worker + ".exe", Path.Combine(Install, exe), true);
            }
            Directory.CreateDirectory(Path.Combine(Install, "processor", "pelvator-processor", "BOOT-INF", "lib"));
            File.WriteAllText(Path.Combine(Install, "processor", "pelvator-processor", "BOOT-INF", "lib", "app.jar"), "");

            Exception error = null;
            using var started = new ManualResetEventSlim();
            new Thread(() =>
            {
                try
                {
                    PelvatorMainLogger.ConfigureLogger(Path.Combine(Env.Root, "supervisor.log"));
                    Logger = new PelvatorMainLogger();
                    Notifications = new NotificationService(Logger);
                    _ = new GuiQueueManager(Logger);
                    Config = new SupervisorConfiguration(new SupervisorCmdArgs { ConfigPath = "../config.json" });
                    Notifications.SetUrls(Config.Network.AdminUrl, Config.Network.ServerUrl, Config.Network.BaseUrl);
                    Status = new SystemStatusProvider(Logger);
                    Status.SystemStatusChanged += (_, status) => Statuses.Add(status);
                    Listener = new RemoteConfigurationListener(Logger, Config, Status.OnStatusNotification);
                    // As SupervisorApp.OnConfigurationChange: the workers start on leaving Excluded or
                    // Dead and stop on entering them; the configuration is stored last.
                    Listener.Listen((_, generic) =>
                    {
                        var old = Config.Runtime.RuntimeConfiguration.GenericConfiguration.Mode;
                        if (old is WorkingMode.Excluded or WorkingMode.Dead && generic.Mode != old) Packages?.Start();
                        if (generic.Mode is WorkingMode.Excluded or WorkingMode.Dead) Packages?.Terminate();
                        Config.Runtime.StoreAndReload(generic);
                    });
                    Packages = new PackageManager(Logger, Config, Listener, Notifications);
                }
                catch (Exception e)
                {
                    error = e;
                }
                Ui = Dispatcher.CurrentDispatcher;
                started.Set();
                Dispatcher.Run();
            }) { IsBackground = true }.Start();
            started.Wait();
            if (error != null) throw error;
            ProcessorPipe = Pipe("heartbeatProcessor");
            RecorderPipe = Pipe("heartbeatRecorder");
        }

        public static string Parameters(bool hideTrayIcon, int hashCode, WorkingMode mode = WorkingMode.Normal) =>
            $"{{\"hideTrayIcon\":{hideTrayIcon.ToString().ToLower()},\"hashCode\":{hashCode},\"workingMode\":{(int)mode},\"agentUuid\":\"A1\",\"memberUuid\":\"M1\"," +
            "\"notificationRequestInterval\":60,\"notificationDisplayTime\":5,\"enableNotifications\":true,\"notificationSnoozeOptions\":true}";

        public static StreamWriter Pipe(string name)
        {
            var client = new NamedPipeClientStream(".", name + "_" + StringUtils.Sha256Hash(Environment.UserDomainName + "\\" + Environment.UserName), PipeDirection.InOut);
            client.Connect(10000);
            return new StreamWriter(client) { AutoFlush = true };
        }

        public string Log()
        {
            using var stream = new FileStream(Directory.GetFiles(Env.Root, "supervisor*.log").Single(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }

        public static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            for (var i = 0; i < seconds * 10 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>
        /// Runs the action on the UI thread and waits for it (Mono's Dispatcher.Invoke from another
        /// thread does not return).
        /// </summary>
        public void OnUi(Action action)
        {
            Exception error = null;
            using var done = new ManualResetEventSlim();
            Ui.BeginInvoke(DispatcherPriority.Send, new Action(() =>
            {
                try { action(); } catch (Exception e) { error = e; } finally { done.Set(); }
            }));
            Assert.True(done.Wait(30000));
            if (error != null) throw error;
        }

        /// <summary>
        /// What a DispatcherTimer's tick runs, run now on the UI thread.
        /// </summary>
        public void Tick(object service, string handler) => OnUi(() =>
            service.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { null, EventArgs.Empty }));

        public void Dispose()
        {
            Packages.SetAgentEnabled(false);
            Packages.Terminate();
            Listener.Terminate((_, _) => { });
            Environment.CurrentDirectory = _cwd;
            foreach (var name in Written)
            {
                var path = Path.Combine(Install, name);
                if (Directory.Exists(path)) Directory.Delete(path, true);
                File.Delete(path);
            }
            foreach (var name in new[] { "Notifications.json", "NotificationSettings.json", "AgentMessages.json" })
                File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name));
            Server.Dispose();
            Env.Dispose();
        }
    }

    public class SupervisorTests : IClassFixture<Supervisor>
    {
        private const string Recording = "PELVATOR.ai - Collecting data and task level recording in progress.";
        private readonly Supervisor s;

        public SupervisorTests(Supervisor supervisor) => s = supervisor;

        [Fact]
        public void RemoteConfigurationIsPolledRaisesItsEventsAndIsStoredWithItsBackup()
        {
            Assert.Contains("/api/agent/parameters/" + Environment.UserName, s.Queries);
            bool? hidden = null;
            s.Listener.IconVisibilityChanged += (_, hide) => hidden = hide;
            var hideNow = !s.Listener.GetGenericConfiguration().HideTrayIcon;
            s.Generic = Supervisor.Parameters(hideNow, 6);

            s.Listener.GetConfiguration();

            Assert.Matches(@"\?hashcode=\d+$", s.Queries.Last());
            Assert.Equal(hideNow, hidden);
            foreach (var file in new[] { "config.json", "configBackup.json" })
                Assert.Contains($"\"hideTrayIcon\": {hideNow.ToString().ToLower()}", File.ReadAllText(Path.Combine(s.Install, file)));

            // A failing server puts "Server unavailable" in the status until it answers again.
            var other = new RemoteConfigurationListener(s.Logger, s.Config, s.Status.OnStatusNotification);
            s.Code = 500;
            other.Listen((_, _) => { });
            other.Terminate((_, _) => { });
            Assert.Equal("Server unavailable - check your Internet/VPN connection.\n", s.Statuses.Last());
            s.Code = 200;
            other.Listen((_, _) => { });
            other.Terminate((_, _) => { });
            Assert.Equal(string.Empty, s.Statuses.Last());
        }

        [Fact]
        public void StatusPipeLinesReachTheHeartbeatAndTheRecordingNotification()
        {
            var epoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            s.ProcessorPipe.WriteLine("TaskLevelRecording Active");
            s.RecorderPipe.WriteLine(epoch);

            Supervisor.WaitFor(() => s.Log().Contains("message: TaskLevelRecording Active") && s.Log().Contains("Got heartbeat from Recorder, timestamp: " + DateTimeOffset.FromUnixTimeSeconds(epoch).UtcDateTime));
            var recording = false;
            s.OnUi(() => recording = s.Packages.IsTaskLevelRecordingOn()); // as ComponentsMonitor asks
            Assert.True(recording);
            Assert.Contains(s.Notifications.Notifications, n => n.Title == "Start of recording" && n.WasShown);

            // A line that doesn't decode is dropped; the pipe goes on to read the next heartbeat.
            int Errors() => Regex.Matches(s.Log(), "Error when trying to read heartbeat from heartbeatRecorder").Count;
            var errors = Errors();
            s.RecorderPipe.WriteLine("Recording start");
            Supervisor.WaitFor(() => Errors() > errors);
            s.RecorderPipe.WriteLine(epoch + 1);
            Supervisor.WaitFor(() => s.Log().Contains("message: " + (epoch + 1)));

            // A fractional heartbeat reads the same where the decimal separator is a comma.
            var german = new CultureInfo("de-DE");
            CultureInfo.DefaultThreadCurrentCulture = german;
            try
            {
                s.RecorderPipe.WriteLine(epoch + 2 + ".5");
                Supervisor.WaitFor(() => s.Log().Contains("message: " + (epoch + 2) + ".5"));
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
            Assert.Contains("timestamp: " + DateTimeOffset.FromUnixTimeSeconds(epoch + 2).UtcDateTime.ToString(german), s.Log());
        }

        [Fact]
        public void GuiPipeClientReadsInitThenStartGui()
        {
            using var client = new NamedPipeClientStream(".", "Gui_" + StringUtils.Sha256Hash(Environment.UserDomainName + "\\" + Environment.UserName), PipeDirection.InOut);
            client.Connect(10000);
            var reader = new StreamReader(client);
            string Line()
            {
                var line = Task.Run(reader.ReadLine);
                return line.Wait(10000) ? line.Result : null;
            }
            Assert.Equal("Init", Line());
            GuiQueueManager.EnqueueMsg();
            Assert.Equal("Start Gui", Line());
        }

        [Fact]
        public void PackageManagerStartsRestartsCyclesOnLostHeartbeatAndStopsTheWorkersWhenExcludedOrSwitchedOff()
        {
            int Pid(string name) => Process.GetProcessesByName(name).Select(p => p.Id).FirstOrDefault();
            s.Packages.SetAgentEnabled(true);
            s.Packages.Start();

            string Args(int pid) => File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' ');
            var pidFile = Path.Combine(s.Install, "pid.txt");
            Supervisor.WaitFor(() => new[] { "", "recorder", "PrivaRia" }.All(dir => File.Exists(Path.Combine(s.Install, dir, "pid.txt"))) && Pid("ZenveRa") != 0 && Pid("PrivaRia") != 0);
            var java = Args(Pid("javaw"));
            Assert.Contains($"-DadminUrl={s.Server.Url}", java);
            Assert.Contains(Path.Combine(s.Install, "processor", "pelvator-processor", "BOOT-INF", "lib", "app.jar"), java);
            Assert.EndsWith(" com.pelvator.ai.client.ZenveRa", java.TrimEnd());
            Assert.EndsWith("ZenveRa.exe --log-level Info ", Args(Pid("ZenveRa")));

            // An exiting worker is started again.
            var recorder = Pid("ZenveRa");
            Process.GetProcessById(recorder).Kill();
            Supervisor.WaitFor(() => Pid("ZenveRa") is var now && now != 0 && now != recorder);

            // A recorder heartbeat older than 5 minutes, seen on two checks, cycles the workers, also
            // while the recorder that just exited waits for its restart.
            var stale = DateTimeOffset.UtcNow.AddMinutes(-10).ToUnixTimeSeconds();
            s.RecorderPipe.WriteLine(stale);
            Supervisor.WaitFor(() => s.Log().Contains("message: " + stale));
            recorder = Pid("ZenveRa");
            Assert.True(s.Packages.CheckComponentsRunning());
            int Restarts() => Regex.Matches(s.Log(), @"Restarting\. \[name=RECORDER").Count;
            var restarts = Restarts();
            var ocr = Pid("PrivaRia");
            Process.GetProcessById(recorder).Kill();
            Supervisor.WaitFor(() => Restarts() > restarts);
            s.Packages.CheckComponentsRunning();
            Assert.Contains("No Hearbeat from ProcessName: Recorder", s.Log());
            Assert.DoesNotContain("No Hearbeat from ProcessName: Processor", s.Log());
            Supervisor.WaitFor(() => Pid("ZenveRa") is var now && now != 0 && now != recorder && Pid("PrivaRia") is var o && o != 0 && o != ocr && Pid("javaw") != 0);

            // Excluded: stopped and not started again; back to Normal: started, leaving the program
            // that now has the pid of the pid file left by the stopped Java.
            s.Generic = Supervisor.Parameters(false, 8, WorkingMode.Excluded);
            s.Listener.GetConfiguration();
            Thread.Sleep(5000);
            Assert.Equal(new[] { 0, 0, 0 }, new[] { Pid("ZenveRa"), Pid("PrivaRia"), Pid("javaw") });
            using var other = Process.Start("sleep", "60");
            File.WriteAllText(pidFile, other.Id.ToString());
            s.Generic = Supervisor.Parameters(false, 9);
            s.Listener.GetConfiguration();
            Supervisor.WaitFor(() => Pid("ZenveRa") != 0 && Pid("PrivaRia") != 0 && Pid("javaw") != 0);
            Assert.False(other.HasExited);
            other.Kill();

            // Switched off: stopped (Java by its pid.txt, the others by name) and not started again.
            s.Packages.SetAgentEnabled(false);
            s.Packages.Terminate();
            Thread.Sleep(1500);
            Assert.Equal(0, Pid("ZenveRa"));
            Assert.Equal(0, Pid("PrivaRia"));
            Assert.Equal(0, Pid("javaw"));
        }

        [Fact]
        public async Task NotificationsAreFetchedKeptWhileSnoozedAndAgentMessagesPosted()
        {
            s.Tick(s.Notifications, "ConfigTimer_Elapsed");
            s.Tick(s.Notifications, "NotificationsTimer_Elapsed");
            var snoozed = new List<bool>();
            using (s.Notifications.WhenAnyValue(n => n.SnoozeEnabled).Subscribe(snoozed.Add))
                s.OnUi(() => { s.Notifications.UnSnoozeNotifications(); s.Notifications.PermanentlySnoozeNotifications(); });
            Assert.Equal(new[] { true, false, true }, snoozed);

            Assert.Contains("/api/agent/agent-notification/id/A1", s.Queries);
            Assert.Contains(s.Notifications.Notifications, n => n.Id == "n1" && n.Type == NotificationType.Warning && n.WasShown);
            Assert.Contains(s.Notifications.Notifications, n => n.Id == "-2" && n.Message == "Tip");
            Assert.True(s.Notifications.SnoozeEnabled);
            Assert.Contains("\"id\": \"n1\"", File.ReadAllText("Notifications.json"));

            await s.Notifications.AgentPowerOnOffCalled(false);
            var post = s.Server.Requests.Last(r => r.Method == "POST");
            Assert.Equal("/api/agent/message", post.Path);
            Assert.Contains("\"agentUuid\": \"A1\"", post.Body);
            Assert.Contains("Power button was used Agent Enabled=False", post.Body);
            Assert.Equal("[]", File.ReadAllText("AgentMessages.json"));
        }

        [Fact]
        public void TrayFollowsTheStatusAndHidesWhenConfigured()
        {
            XDisplay.Ensure();
            var tray = new TrayController(s.Logger, s.Config.Network.ServerUrl, s.Listener, s.Notifications);
            s.Status.SystemStatusChanged += tray.OnStatusChanged;
            s.Listener.IconVisibilityChanged += tray.OnIconChangeVisibility;
            var icon = typeof(TrayController).GetField("_notifyIcon", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tray);
            object Property(string name) => icon.GetType().GetProperty(name).GetValue(icon);
            var status = new StatusNotification { Id = -5 };
            try
            {
                tray.AgentStartStopCalled(this, true);
                status.ErrorMessage = Recording;
                s.Status.OnStatusNotification(this, status);
                Assert.Equal("PELVATOR.ai - Collecting data and task level recording in progr", Property("Text"));

                tray.AgentStartStopCalled(this, false);
                s.Status.OnStatusNotification(this, status);
                Assert.Equal("PELVATOR.ai - Not collecting data. PELVATOR Connect App disable", Property("Text"));

                var hide = !s.Listener.GetGenericConfiguration().HideTrayIcon;
                s.Generic = Supervisor.Parameters(hide, 7);
                s.Listener.GetConfiguration();
                Assert.Equal(!hide, Property("Visible"));
            }
            finally
            {
                status.ErrorMessage = string.Empty;
                s.Status.OnStatusNotification(this, status);
                s.Status.SystemStatusChanged -= tray.OnStatusChanged;
                s.Listener.IconVisibilityChanged -= tray.OnIconChangeVisibility;
                tray.Dispose();
            }
        }

        [Fact]
        public void LogManagerZipsDayOldLogsAndDeletesTenDayOldFiles()
        {
            var logs = Path.Combine(s.Env.Users, "Public", "PelvatorCache", "logs");
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(logs, "old.log"), "old lines");
            File.SetLastWriteTimeUtc(Path.Combine(logs, "old.log"), DateTime.UtcNow.AddDays(-2));
            File.WriteAllText(Path.Combine(logs, "older.log.gz"), "");
            File.SetLastWriteTimeUtc(Path.Combine(logs, "older.log.gz"), DateTime.UtcNow.AddDays(-11));
            File.WriteAllText(Path.Combine(logs, "today.log"), "");
            LogManagerService manager = null;
            s.OnUi(() => manager = new LogManagerService(s.Logger));

            s.Tick(manager, "ManagerTimer_Elapsed");

            Assert.Equal(new[] { "old.log.gz", "today.log" }, Directory.GetFiles(logs).Select(Path.GetFileName).OrderBy(n => n));
            using var gzip = new GZipStream(File.OpenRead(Path.Combine(logs, "old.log.gz")), CompressionMode.Decompress);
            Assert.Equal("old lines", new StreamReader(gzip).ReadToEnd());
        }
    }

    /// <summary>
    /// An X display for WinForms in this process: DISPLAY if set, else an Xvfb of its own, ended
    /// with the process.
    /// </summary>
    internal static class XDisplay
    {
        private static Process _xvfb;

        public static void Ensure()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) || _xvfb != null) return;
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            Environment.SetEnvironmentVariable("DISPLAY", ":" + _xvfb.StandardOutput.ReadLine());
            AppDomain.CurrentDomain.ProcessExit += (_, _) => _xvfb.Kill();
        }
    }
}
