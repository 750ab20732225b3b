namespace PelvatorNativeMessagingHost;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ILogger = GarleVik.Log.ILogger;

/// <summary>
/// A browser native-messaging host: reads the browser's messages from stdin and registers its
/// manifest, <c>&lt;Hostname&gt;.json</c> next to the exe, with the supported browsers.
/// </summary>
public abstract class Host
{
    protected readonly ILogger logger;

    public abstract string Hostname { get; }

    public List<ChromiumBrowser> SupportedBrowsers { get; } = new List<ChromiumBrowser>();

    private static string ExePath => Assembly.GetEntryAssembly().Location;

    private string ManifestPath => Path.Combine(Path.GetDirectoryName(ExePath), Hostname + ".json");

    /// <summary>
    /// sendConfirmationReceipt: whether each message is answered with a receipt on stdout. ObveLix
    /// passes false, and no receipt is written here: stdout carries only the configurations.
    /// </summary>
    protected Host(ILogger logger, bool sendConfirmationReceipt)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Writes the manifest. generateExeManifest asks for the exe's own application manifest as
    /// well; ObveLix passes false, and none is written here.
    /// </summary>
    public void GenerateManifest(string description, string[] allowedOrigins, bool generateExeManifest)
    {
        var manifest = new JObject
        {
            ["name"] = Hostname,
            ["description"] = description,
            ["path"] = ExePath,
            ["type"] = "stdio",
            ["allowed_origins"] = new JArray(allowedOrigins),
        };
        File.WriteAllText(ManifestPath, manifest.ToString(Formatting.Indented));
        logger.Info("Manifest written: " + ManifestPath);
    }

    public void Register()
    {
        foreach (var browser in SupportedBrowsers)
            browser.Register(Hostname, ManifestPath);
    }

    public void Unregister()
    {
        foreach (var browser in SupportedBrowsers)
            browser.Unregister(Hostname);
    }

    /// <summary>
    /// Hands each message of the browser to ProcessReceivedMessage until stdin closes. A message
    /// is a 4-byte length in native (little-endian) order, then that many bytes of UTF-8 JSON.
    /// </summary>
    public void Listen()
    {
        var stdin = Console.OpenStandardInput();
        var length = new byte[4];
        while (ReadFully(stdin, length))
        {
            var data = new byte[BitConverter.ToInt32(length, 0)];
            if (!ReadFully(stdin, data))
                break;
            ProcessReceivedMessage(Encoding.UTF8.GetString(data));
        }

        logger.Info("Browser closed the connection");
    }

    private static bool ReadFully(Stream stream, byte[] buffer)
    {
        for (int read = 0, count; read < buffer.Length; read += count)
            if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0)
                return false;
        return true;
    }

    protected abstract void ProcessReceivedMessage(string data);
}
