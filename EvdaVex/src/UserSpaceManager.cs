using GarleVik.Configuration;
using RuntimeConfiguration = GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.FileSystem;
using GarleVik.Log;
using GarleVik.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace EvdaVex
{
    public class UserSpaceManager
    {
        /// <summary>
        /// The leading backslash lets the constant be appended straight after a SID to form a path
        /// under HKEY_USERS.
        /// </summary>
        private const string ChromeNativeHostKey = "\\Software\\Google\\chrome\\NativeMessagingHosts\\ai.pelvator.agent";
        private readonly ILogger _logger;
        private FileUtils _fileUtils;

        public UserSpaceManager(ILogger logger)
        {
            _logger = logger;
            _fileUtils = new FileUtils(_logger);
        }

        /// <summary>
        /// Returns false only if the network config cannot be parsed or the users folder cannot be
        /// listed. Failures for a single user are logged and skipped.
        /// </summary>
        public bool UpdateUrl(string workdir)
        {
            try
            {
                RuntimeConfiguration.Network network = PathUtil.ParseUserSpaceStaticNetwork();

                // Every top-level folder in the users catalog is treated as a profile, including
                // ones without a client config.
                var dirs = Directory.GetDirectories(PathUtil.GetVolumenDriveForUsersCatalog(), "*", SearchOption.TopDirectoryOnly);

                foreach (string dir in dirs)
                {
                    try
                    {
                        UpdatePromtailConfig(dir, network);
                    }
                    catch (Exception e)
                    {
                        _logger.Error($"Cannot update ZenveRa config for user {dir}: {e.Message}");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Configuration update error: {e.Message}");
                return false;
            }

            return true;
        }

        public void KillExtensionHost()
        {
            try
            {
                // Kills every process with this name, in all sessions. Any failure stops the loop
                // and is swallowed on purpose.
                Process[] processes = Process.GetProcessesByName("ObveLix");
                foreach (Process process in processes)
                {
                    process.Kill();
                }
            }
            catch (Exception e)
            { }
        }

        public void CleanChromeRegistryForUsers()
        {
            // HKEY_USERS also contains entries that are not valid SIDs, such as the "_Classes"
            // hives. The SecurityIdentifier constructor throws on these and they are skipped.
            foreach (string sidString in Registry.Users.GetSubKeyNames())
            {
                try
                {
                    var sid = new SecurityIdentifier(sidString);
                    ModifyRegistryForSID(sid);
                }
                catch (Exception e)
                {
                }
            }
        }

        private void ModifyRegistryForSID(SecurityIdentifier sid)
        {
            RegistryKey rootKey = Registry.Users;
            string userKeyPath = sid.Value + ChromeNativeHostKey;

            // The key is opened before deleting it because DeleteSubKey throws when the key is
            // absent. This deletes only a leaf key; the call fails if the key has subkeys.
            if (rootKey.OpenSubKey(userKeyPath) != null)
            {
                _logger.Info($"Delete registry key for {sid.Value}");
                rootKey.DeleteSubKey(userKeyPath);
            }
        }

        private void UpdatePromtailConfig(String dir, RuntimeConfiguration.Network network)
        {
            try
            {
                string promtailConfigPath = Path.Combine(dir, "AppData", "Roaming", "ZenveRa", "logger", "promtail_config.yaml");
                _logger.Info($"Update promtail config {promtailConfigPath}");
                IDictionary<string, string> keyValue = new Dictionary<string, string>();
                keyValue.Add("@ServerUrl@", network.ServerUrl);
                Files.ReplaceInFile(promtailConfigPath, keyValue);
            }
            catch (Exception e)
            {
                _logger.Error($"Unable to update promtail configuration {e.Message}");
            }
        }

        /// <summary>
        /// Always returns true. Per-user deletion errors are left to
        /// FileUtils.DeleteFilesInDirectory.
        /// </summary>
        public bool RemoveClient()
        {
            var dirs = Directory.GetDirectories(PathUtil.GetVolumenDriveForUsersCatalog(), "*", SearchOption.TopDirectoryOnly);
            foreach (string dir in dirs)
            {
                string path = Path.Combine(dir, "AppData", "Roaming", "ZenveRa");
                _logger.Info($"Try to remove {path}");
                _fileUtils.DeleteFilesInDirectory(path);
            }

            return true;
        }

        public bool PelvatorRestore()
        {
            try
            {
                string exec = Path.Combine(AdminRootPathProvider.RootPath, "periodicals", "activator", "ElneNor.exe");
                _logger.Info($"Execute PelvatorRestore {exec}");
                var proc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = exec,
                        WorkingDirectory = Path.Combine(AdminRootPathProvider.RootPath, "periodicals", "activator"),
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        Arguments = "--restore"
                    }
                };
                proc.Start();
                proc.StandardOutput.ReadToEnd();
                // Waits with no timeout and ignores the exit code; true means only that the tool
                // was started and has exited.
                proc.WaitForExit();
                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"PelvatorRestore execution error {e.Message}");
                return false;
            }
        }
    }
}
