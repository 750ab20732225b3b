using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Pipes;
using GarleVik.Utils;
using Newtonsoft.Json.Linq;
using PrivaRia;
using Xunit;

namespace Program.Tests.PrivaRia
{
    /// <summary>
    /// PrivaRia.exe started as its launcher does, in a process of its own: Program joins
    /// NamedPipeServiceInput and NamedPipeServiceOutput in loops that never end, so the fixture ends
    /// the process by its id. Mono takes Environment.UserName from $USER: a user name of the test's
    /// own keeps its pipes apart from any other PrivaRia on the machine.
    /// </summary>
    public sealed class PrivaRiaProcess : IDisposable
    {
        public readonly TestEnv Env = new TestEnv();
        public readonly Process Process;
        public readonly string User = "privaria_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public string Hash => StringUtils.Sha256Hash(User);

        public PrivaRiaProcess()
        {
            var start = new ProcessStartInfo("mono", new Uri(typeof(NamedPipeServiceInput).Assembly.CodeBase).LocalPath)
            {
                UseShellExecute = false, RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["USER"] = User;
            Process = Process.Start(start);
        }

        public string Log()
        {
            var dir = Path.Combine(Env.Users, "Public", "PelvatorCache", "logs");
            if (!Directory.Exists(dir) || Directory.GetFiles(dir, "PrivaRia*.log").Length == 0) return "";
            using var stream = new FileStream(Directory.GetFiles(dir, "PrivaRia*.log").Single(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }

        public void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 200 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        public void Dispose()
        {
            Process.Kill();
            Process.WaitForExit();
            foreach (var pipe in new[] { "InputOcr_", "OutputOcr_" }) File.Delete(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipe + Hash));
            Env.Dispose();
        }
    }

    public class OcrPipeTests : IClassFixture<PrivaRiaProcess>
    {
        private const string Connected = "init output pipe - success connection";
        private readonly PrivaRiaProcess _service;
        public OcrPipeTests(PrivaRiaProcess service) { _service = service; }

        private int Count(string text) => _service.Log().Split('\n').Count(line => line.Contains(text));

        /// <summary>
        /// The agent connects once the service waits on a fresh input pipe (Mono's socket would take a
        /// client while the last one is still being closed), then the output pipe, and writes once the
        /// service holds both.
        /// </summary>
        private (NamedPipeClientStream Input, NamedPipeClientStream Output) Connect()
        {
            string line;
            while ((line = _service.Process.StandardOutput.ReadLine()) == "Connected Input pipe") { }
            Assert.Equal("Waiting for connection input pipe InputOcr_" + _service.Hash, line);
            var connected = Count(Connected);
            var input = new NamedPipeClientStream(".", "InputOcr_" + _service.Hash, PipeDirection.InOut);
            input.Connect(20000);
            var output = new NamedPipeClientStream(".", "OutputOcr_" + _service.Hash, PipeDirection.InOut);
            output.Connect(20000);
            _service.WaitFor(() => Count(Connected) > connected);
            return (input, output);
        }

        private static JObject Ask(NamedPipeClientStream input, StreamReader output, string uuid, byte[] data)
        {
            var request = System.Text.Encoding.UTF8.GetBytes(new JObject { ["uuid"] = uuid, ["data"] = data }.ToString());
            input.Write(request, 0, request.Length);
            var answer = JObject.Parse(output.ReadLine());
            Assert.Equal(uuid, (string)answer["uuid"]);
            return answer;
        }

        private static byte[] Png(params (string Text, int X, int Y)[] words)
        {
            using var bitmap = new Bitmap(500, 200);
            using var graphics = Graphics.FromImage(bitmap);
            using var font = new Font(FontFamily.GenericSansSerif, 28);
            graphics.Clear(Color.White);
            foreach (var word in words) graphics.DrawString(word.Text, font, Brushes.Black, word.X, word.Y);
            var png = new MemoryStream();
            bitmap.Save(png, ImageFormat.Png);
            return png.ToArray();
        }

        [Fact]
        public void StartLogsTheVersionAndWaitsForTheAgentOnBothPipes()
        {
            var (input, output) = Connect();
            using (input) using (output)
            {
                var log = _service.Log();
                Assert.Contains("Start PrivaRia", log);
                Assert.Matches(@"PrivaRia Version \d+ \d+", log);
                Assert.Contains("Languages en-US", log);
            }
        }

        [Fact]
        public void RecognisesTheWordsWithTheirPixelBoxesForEachRequestOnOneConnection()
        {
            var (input, output) = Connect();
            using (input) using (output)
            {
                var reader = new StreamReader(output);
                var words = (JArray)Ask(input, reader, "first", Png(("Hello", 40, 30), ("World", 260, 120)))["words"];
                Assert.Equal(new[] { "Hello", "World" }, words.Select(w => (string)w["text"]));
                foreach (var (word, left, top) in new[] { (words[0], 40, 30), (words[1], 260, 120) })
                {
                    Assert.InRange((double)word["bbox"]["left"], left, left + 15);
                    Assert.InRange((double)word["bbox"]["top"], top, top + 20);
                    Assert.InRange((double)word["bbox"]["width"], 60, 130);
                    Assert.InRange((double)word["bbox"]["height"], 20, 45);
                }

                var second = (JArray)Ask(input, reader, "second", Png(("Quick", 300, 20), ("Brown", 30, 110)))["words"];
                Assert.Equal(new[] { "Quick", "Brown" }, second.Select(w => (string)w["text"]));
                Assert.True((double)second[0]["bbox"]["left"] > (double)second[1]["bbox"]["left"] + 200);
            }
        }

        [Fact]
        public void AnswersBytesThatAreNoImageWithAnErrorAndServesTheNextRequest()
        {
            var (input, output) = Connect();
            using (input) using (output)
            {
                var reader = new StreamReader(output);
                var failed = Ask(input, reader, "bad", System.Text.Encoding.UTF8.GetBytes("not an image"));
                Assert.StartsWith("An error occurred: ", (string)failed["error"]);
                Assert.Equal(JTokenType.Null, failed["words"].Type);

                var next = Ask(input, reader, "next", Png(("Again", 100, 60)));
                Assert.Equal("Again", (string)next["words"][0]["text"]);
            }
        }
    }
}
