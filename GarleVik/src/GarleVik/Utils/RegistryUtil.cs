using System;
using System.IO;
using GarleVik.FileSystem;
using GarleVik.Log;
using Microsoft.Win32;

namespace GarleVik.Utils
{
    /// <summary>
    /// Registers the browser native-messaging host (ObveLix, installed as Host\ObveLix.exe) for
    /// Chrome, Edge and Firefox; errors are logged, never thrown.
    /// </summary>
    public static class RegistryUtil
    {
        private const string HostName = "ai.pelvator.agent";
        private static readonly string[] BrowserKeys = { @"SOFTWARE\Google\Chrome\", @"SOFTWARE\Microsoft\Edge\", @"SOFTWARE\Mozilla\" };

        public static string ManifestPath => Path.Combine(AdminRootPathProvider.RootPath, @"Host\" + HostName + ".json");

        public static void AddHostsToRegistry(ILogger logger)
        {
            foreach (var browserKey in BrowserKeys)
            {
                try
                {
                    using (var key = Registry.LocalMachine.CreateSubKey(browserKey + @"NativeMessagingHosts\" + HostName))
                    {
                        key?.SetValue("", ManifestPath);
                    }
                    logger?.Info($"Native host registered: {browserKey}");
                }
                catch (Exception e)
                {
                    logger?.Error($"Native host registration failed: {browserKey}: {e.Message}");
                }
            }
        }

        public static void RemoveNativeHostFromRegistry(ILogger logger)
        {
            foreach (var browserKey in BrowserKeys)
            {
                try
                {
                    Registry.LocalMachine.DeleteSubKeyTree(browserKey + @"NativeMessagingHosts\" + HostName, false);
                    logger?.Info($"Native host removed: {browserKey}");
                }
                catch (Exception e)
                {
                    logger?.Error($"Native host removal failed: {browserKey}: {e.Message}");
                }
            }
        }
    }
}
