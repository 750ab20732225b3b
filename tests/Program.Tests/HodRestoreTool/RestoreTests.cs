using GarleVik.Log;
using HodRestoreTool;
using Xunit;

namespace Program.Tests.HodRestoreTool
{
    public class RestoreTests
    {
        [Fact]
        public void RestoresEachProfilesSavedConfigurationAndDeletesTheLogs()
        {
            using var env = new TestEnv();
            var logs = Path.Combine(env.Root, "hodlogs");
            env.Write("hodlogs/session.log", "x");
            env.Write("hodlogs/trace/deep.TRC", "x");
            var kept = env.Write("hodlogs/notes.txt", "x");
            var first = env.Write("hodcfg/first.ws", "changed");
            var second = env.Write("hodcfg/second.ws", "changed");
            env.Write(@"Users/root/AppData/Roaming/ZenveRa/HOD.db",
                $"{{\"patterns\":[\".log\",\".trc\"],\"cleanUpPaths\":[\"{logs}\"],\"configurations\":{{\"S1\":{{\"file\":\"{first}\",\"content\":\"original1\"}}}}}}");
            env.Write(@"Users/nobody/AppData/Roaming/ZenveRa/HOD.db",
                $"{{\"patterns\":[\".log\"],\"cleanUpPaths\":[],\"configurations\":{{\"S2\":{{\"file\":\"{second}\",\"content\":\"original2\"}}}}}}");
            Directory.CreateDirectory(Path.Combine(env.Users, "daemon", "AppData", "Roaming", "ZenveRa"));
            var work = Directory.CreateDirectory(Path.Combine(env.Root, "install", "work")).FullName;
            var cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(work);
            try
            {
                PelvatorMainLogger.ConfigureLogger(Path.Combine(env.Users, "Public", "hodRestore.log"));
                var restore = new Restore(new PelvatorMainLogger());
                Assert.True(restore.Initialized);
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
                Serilog.Log.CloseAndFlush();
            }

            Assert.Equal("original1", File.ReadAllText(first));
            Assert.Equal("original2", File.ReadAllText(second));
            Assert.Equal(new[] { kept }, Directory.GetFiles(logs, "*", SearchOption.AllDirectories));
            var log = File.ReadAllText(Directory.GetFiles(Path.Combine(env.Users, "Public"), "hodRestore*.log").Single());
            Assert.Contains("nobody", log);
            Assert.DoesNotContain("Problem with restoring configuration", log);
        }
    }
}
