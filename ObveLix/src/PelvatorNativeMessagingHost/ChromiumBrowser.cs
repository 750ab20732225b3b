namespace PelvatorNativeMessagingHost;

using Microsoft.Win32;
using ILogger = GarleVik.Log.ILogger;

/// <summary>
/// A browser that finds native-messaging hosts under its registry key of the current user:
/// <c>&lt;registryKey&gt;NativeMessagingHosts\&lt;hostname&gt;</c>, whose default value is the manifest path.
/// </summary>
public class ChromiumBrowser
{
    private readonly string _name;
    private readonly string _registryKey;
    private readonly ILogger _logger;

    public ChromiumBrowser(string name, string registryKey, ILogger logger)
    {
        _name = name;
        _registryKey = registryKey;
        _logger = logger;
    }

    private string HostKey(string hostname) => _registryKey + @"NativeMessagingHosts\" + hostname;

    public void Register(string hostname, string manifestPath)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(HostKey(hostname)))
            key.SetValue("", manifestPath);
        _logger.Info($"Registered host {hostname} for {_name}");
    }

    public void Unregister(string hostname)
    {
        Registry.CurrentUser.DeleteSubKey(HostKey(hostname), false);
        _logger.Info($"Unregistered host {hostname} for {_name}");
    }
}
