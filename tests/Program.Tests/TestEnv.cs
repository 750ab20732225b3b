using System.Net;
using System.Net.Sockets;
using Xunit;

// The tests share process-wide state (environment variables, the global log, static caches).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    /// <summary>
    /// A users folder of the test's own, set as %PUBLIC%'s parent so PathUtil points there.
    /// </summary>
    public sealed class TestEnv : IDisposable
    {
        public string Root { get; }
        public string Users => Path.Combine(Root, "Users");

        public TestEnv()
        {
            Root = Path.Combine(Path.GetTempPath(), "pt_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(Users, "Public"));
            Environment.SetEnvironmentVariable("PUBLIC", Path.Combine(Users, "Public"));
        }

        public string Write(string relativePath, string text)
        {
            var path = Path.Combine(Root, relativePath.Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 answering each request with the handler's status and body.
    /// </summary>
    public sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public string Url { get; }
        public List<(string Method, string Path, string Body, NameValueCollectionCopy Headers)> Requests { get; } = new();
        /// <summary>Bodies served as they are (files), by path, in place of the handler's text.</summary>
        public Dictionary<string, byte[]> Files { get; } = new();

        public LocalServer(Func<HttpListenerRequest, string, (int Status, string Body)> handler)
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); } catch (Exception) { return; }
                    Stream input = context.Request.InputStream;
                    if (context.Request.Headers["Content-Encoding"] == "gzip")
                        input = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress);
                    var body = new StreamReader(input).ReadToEnd();
                    lock (Requests)
                        Requests.Add((context.Request.HttpMethod, context.Request.Url.AbsolutePath, body, new NameValueCollectionCopy(context.Request.Headers)));
                    var (status, reply) = handler(context.Request, body);
                    var bytes = Files.TryGetValue(context.Request.Url.AbsolutePath, out var file) ? file : System.Text.Encoding.UTF8.GetBytes(reply ?? "");
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    public class NameValueCollectionCopy : Dictionary<string, string>
    {
        public NameValueCollectionCopy(System.Collections.Specialized.NameValueCollection headers) : base(StringComparer.OrdinalIgnoreCase)
        {
            foreach (string key in headers) this[key] = headers[key];
        }
    }
}
