using GarleVik.Configuration;
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.Container;
using GarleVik.FileSystem;
using GarleVik.Log;
using GarleVik.Network;
using GarleVik.Utils;
using GarleVik.Version;
using GarleVik.zmq;
using TalvaNor.Configuration;
using TalvaNor.Database.Models;
using Xunit;

namespace Program.Tests.GarleVik
{
    public class LibraryTests
    {
        // The supervisor's end of the pipe stays open for the run: under Mono the library's reader
        // doesn't see it close and would read nothing in a loop.
        private static System.IO.Pipes.NamedPipeClientStream _supervisor;

        [Fact]
        public void LogFileGetsTheLinesTheLevelSwitchLetsThrough()
        {
            using var env = new TestEnv();
            PelvatorMainLogger.ConfigureLogger(Path.Combine(env.Root, "logs", "app.log"));
            ILogger logger = new PelvatorMainLogger();
            logger.Info("first info");
            Serilog.Log.Information("a {X}", 1);
            PelvatorMainLogger.SetLogLevel(LogLevel.Warn);
            logger.Info("dropped info");
            logger.Error("kept error");
            Serilog.Log.CloseAndFlush();

            var file = Directory.GetFiles(Path.Combine(env.Root, "logs")).Single();
            Assert.Matches(@"app\d{8}\.log$", file);
            var text = File.ReadAllText(file);
            Assert.Contains("[INFO]", text);
            Assert.Contains("LibraryTests.cs", text);
            Assert.Contains("first info", text);
            Assert.Contains("> a 1", text);
            Assert.Contains("kept error", text);
            Assert.DoesNotContain("dropped info", text);
        }

        [Fact]
        public void LogRollsToANewFileAtTheSizeLimit()
        {
            using var env = new TestEnv();
            PelvatorMainLogger.ConfigureLogger(Path.Combine(env.Root, "logs", "app.log"));
            ILogger logger = new PelvatorMainLogger();
            for (var i = 0; i < 10; i++) logger.Info(new string('x', 1000000));
            logger.Info("after the limit");
            Serilog.Log.CloseAndFlush();

            Assert.Contains(Directory.GetFiles(Path.Combine(env.Root, "logs")), f => File.ReadAllText(f).Contains("after the limit"));
        }

        [Fact]
        public void SupervisorPipeTakesTwoMessagesWrittenAtOnce()
        {
            var pipe = _supervisor = new System.IO.Pipes.NamedPipeClientStream("supervisor_" + StringUtils.Sha256Hash(Environment.UserDomainName + "\\" + Environment.UserName));
            var connecting = Task.Run(() => pipe.Connect(30000));
            var listener = new MessageListener((PipeOutputMessageType)1, new PelvatorMainLogger());
            connecting.Wait();
            var bytes = System.Text.Encoding.UTF8.GetBytes("{\"MessageType\":0,\"Content\":\"a\"}{\"MessageType\":1,\"Content\":\"b\"}");
            pipe.Write(bytes, 0, bytes.Length);

            string content = null;
            Task.Run(() => listener.WaitForMessages(c => { content = c; listener.Terminate(); })).Wait(5000);
            listener.Terminate();
            Assert.Equal("b", content);
        }

        [Fact]
        public void ConfigurationParserReadsAdminConfigAndKeepsDefaultsForMissingKeys()
        {
            using var env = new TestEnv();
            var path = env.Write("admin_config.json",
                "{\"generic\":{\"logLevel\":\"DEBUG\",\"disableAutoUpdate\":true},\"update\":{},\"metrics\":{\"threshold\":{\"cpu\":80}}}");

            var config = ConfigurationParser.Parse<Config>(path);

            Assert.Equal(LogLevel.Debug, config.GenericConfiguration.LogLevel);
            Assert.True(config.GenericConfiguration.DisableAutoUpdate);
            Assert.Equal(@"\Roaming\ZenveRa", config.UpdateConfiguration.AppDataPath);
            Assert.Equal(80, config.MetricsConfiguration.Threshold.CPU);
            Assert.Null(ConfigurationParser.Parse<Config>(env.Write("empty.json", "")));
        }

        [Fact]
        public void RestCallerThrowsOnAnErrorStatus()
        {
            using var env = new TestEnv();
            using var server = new LocalServer((_, _) => (404, ""));

            Assert.Throws<System.Net.WebException>(() => RestCaller.Call<object>(server.Url + "/missing", out _, null));
        }

        [Fact]
        public void VersionProviderPadsEachPart()
        {
            VersionProvider.Construct("1.2.13");
            Assert.Equal(("010213", "01.02.13"), (VersionProvider.Version, VersionProvider.VersionWithDots));
            VersionProvider.Construct("3.4");
            Assert.Equal("030400", VersionProvider.Version);
        }

        [Fact]
        public void ChecksumMismatchIsReported()
        {
            using var env = new TestEnv();
            env.Write("dl/Pelvator_1.zip", "abc");

            Assert.False(Files.IsChecksumEqual(Path.Combine(env.Root, "dl") + Path.DirectorySeparatorChar, "http://x/Pelvator_1.zip", "0000", out _));
        }

        [Fact]
        public void RemoveWithNameSearchesSubfoldersButNotIgnoredOnes()
        {
            using var env = new TestEnv();
            var nested = env.Write("dl/a/x.zip", "1");
            var ignored = env.Write("dl/skip/x.zip", "2");

            Assert.True(Files.RemoveWithName(Path.Combine(env.Root, "dl"), new List<string> { "skip" }, "x.zip", out _));
            Assert.False(File.Exists(nested));
            Assert.True(File.Exists(ignored));
            Assert.True(Files.RemoveWithName(Path.Combine(env.Root, "missing"), "x.zip", out _));
        }

        [Fact]
        public void ShrunkBufferOverwritesItsOldestSample()
        {
            var buffer = new CircularBuffer(3);
            foreach (var sample in new[] { 1, 2, 9 })
                buffer.AddSample(sample);
            buffer.Resize(2);
            buffer.AddSample(3);
            Assert.Equal(6, buffer.Value);
        }

        [Fact]
        public void OfflineHmConfigurationIsStoredOverAnEmptyFile()
        {
            using var env = new TestEnv();
            var cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(env.Root);
            try
            {
                // As AgentMonitor.CheckConfig joins them, from an empty file.
                ConfigurationProvider.memoryConfiguration = null;
                File.WriteAllText("config.json", "");
                ConfigurationProvider.ConfigurationGetter("ann");
                ConfigurationProvider.UpdateConfigurationHM("ann", ConfigurationHM.Default());
                Assert.Contains("\"ann\"", File.ReadAllText("config.json"));
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
                ConfigurationProvider.memoryConfiguration = null;
            }
        }
    }
}
