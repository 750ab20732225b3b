/*
 * Keeps the static currentProxySettings in line with a proxy JSON configuration by polling it on a
 * timer. It falls back to the no-proxy sentinel when the configuration has no address or reading
 * it fails.
 */
using GarleVik;
using GarleVik.Models;

namespace TalvaNor.Monitor.Proxy;

public class ProxyFileMonitor
{
    private readonly int _interval = 5 * 60 * 1000;

    private Timer _timer;
    public static PelvatorProxy currentProxySettings { get; set; }
    public static string NoProxy = "no-proxy";

    public ProxyFileMonitor()
    {
        // Constructing an instance resets the shared static settings to the sentinel.
        currentProxySettings = new PelvatorProxy(NoProxy, 6969);
    }

    public void Start()
    {
        // Fires at once, then every 5 minutes (5 × 60 × 1000 ms).
        _timer = new Timer(MonitorFile,
            null, 0, _interval);
    }

    private void MonitorFile(object state)
    {
        try
        {
            var config = JsonUtils.GetJsonObject<PelvatorProxy>();
            if (config.Ip != null)
            {
                currentProxySettings = new PelvatorProxy(config.Ip, config.Port);
            }
            else
                currentProxySettings = new PelvatorProxy(NoProxy, 6969);
        }
        catch
        {
            currentProxySettings = new PelvatorProxy(NoProxy, 6969);
        }
    }
}
