using GarleVik.Configuration;
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.FileSystem;
using GarleVik.Log;
using GarleVik.Network;
using GarleVik.Utils;
using GarleVik.Version;
using Xunit;

namespace Program.Tests.GarleVik
{
    public class LibraryTests
    {
        [Fact]
        public void LogFileGetsTheLinesTheLevelSwitchLetsThrough()
        {
            using var env = new TestEnv();
            PelvatorMainLogger.ConfigureLogger(Path.Combine(env.Root, "logs", "app.log"));
            ILogger logger = new PelvatorMainLogger();
            logger.Info("first info");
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
            Assert.Contains("kept error", text);
            Assert.DoesNotContain("dropped info", text);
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
        public void RestCallerGetsAndPostsAgainstTheServer()
        {
            using var env = new TestEnv();
            using var server = new LocalServer((request, body) =>
                request.Url.AbsolutePath == "/missing" ? (404, "") : (200, "{\"Name\":\"x\",\"Count\":3}"));

            var status = RestCaller.Call<Reply>(server.Url + "/get", out var reply, new Dictionary<string, string> { { "host-name", "h" } });
            Assert.Equal(System.Net.HttpStatusCode.OK, status);
            Assert.Equal(3, reply.Count);
            Assert.Throws<System.Net.WebException>(() => RestCaller.Call<Reply>(server.Url + "/missing", out _, null));

            Assert.True(RestCaller.Post(server.Url + "/plain", "{\"a\":1}", null));
            Assert.True(RestCaller.Post(server.Url + "/zipped", "uuid-1", "{\"b\":2}", null));

            Assert.Equal("h", server.Requests[0].Headers["host-name"]);
            Assert.Equal(("POST", "{\"a\":1}"), (server.Requests[2].Method, server.Requests[2].Body));
            Assert.Equal(("{\"b\":2}", "uuid-1"), (server.Requests[3].Body, server.Requests[3].Headers["user-uuid"]));
        }

        public class Reply
        {
            public string Name { get; set; }
            public int Count { get; set; }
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
        public void PathUtilReadsTheStaticNetworkFilesUnderTheUsersFolder()
        {
            using var env = new TestEnv();
            Assert.Equal(env.Users, PathUtil.GetVolumenDriveForUsersCatalog());
            Directory.CreateDirectory(Path.Combine(env.Users, "Public", "PelvatorCache"));
            File.WriteAllText(PathUtil.ConfigAdminSpacePath.Replace('\\', '/'),
                "{\"adminUrl\":\"http://127.0.0.1:1/admin\",\"serverUrl\":\"http://127.0.0.1:1/server\",\"deepTrace\":true}");

            var network = PathUtil.ParseAdminStaticNetwork();

            Assert.Equal("http://127.0.0.1:1/admin", network.AdminUrl);
            Assert.Equal("http://127.0.0.1:1/server", network.ServerUrl);
            Assert.True(network.DeepTrace);
            Assert.Equal("FILES", network.Storage);
            Assert.ThrowsAny<IOException>(() => PathUtil.ParseUserSpaceStaticNetwork());
        }

        [Fact]
        public void FilesDeletesByExtensionAndComparesChecksums()
        {
            using var env = new TestEnv();
            env.Write("a/one.LOG", "x");
            env.Write("a/b/two.trc", "x");
            var kept = env.Write("a/b/three.txt", "x");
            var zip = env.Write("dl/Pelvator_1.zip", "abc");

            Assert.True(Files.RemoveWithPattern(new[] { Path.Combine(env.Root, "a") }, new List<string> { ".log", ".trc" }, out var error), error);
            Assert.Equal(new[] { kept }, Directory.GetFiles(Path.Combine(env.Root, "a"), "*", SearchOption.AllDirectories));

            var dir = Path.Combine(env.Root, "dl") + Path.DirectorySeparatorChar;
            Assert.True(Files.IsChecksumEqual(dir, "http://x/Pelvator_1.zip", "900150983cd24fb0d6963f7d28e17f72", out _));
            Assert.False(Files.IsChecksumEqual(dir, "http://x/Pelvator_1.zip", "0000", out _));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Files.CalculateChecksum(zip));
        }
    }
}
