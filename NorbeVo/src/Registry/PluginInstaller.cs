using GarleVik;
using GarleVik.Log;
using GarleVik.Utils;
using NorbeVo.Users;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;

namespace NorbeVo.Registry;

/// <summary>
/// Static helper that force-installs or removes the extension. Init must run first, or logger is
/// null and PathToWorkdir is empty.
/// </summary>
public class PluginInstaller
{
    /// <summary>
    /// Chromium force-list entries take the form "&lt;extension id&gt;;&lt;update URL&gt;". The
    /// uninstall path matches on this whole string, so it must stay byte-identical to what was
    /// written.
    /// </summary>
    private static string valueDataChrome = "mfjhecbpfpgaamljbngeepkpalfddabc;https://clients2.google.com/service/update2/crx";

    private static string valueDataEdge = "manadnkdekhhfjhdkgmhnpeknbanccgn;https://edge.microsoft.com/extensionwebstorebase/v1/crx";

    private static string registryKeyPathChrome = "Software\\Policies\\Google\\Chrome\\ExtensionInstallForcelist";

    private static string registryKeyPathEdge = "Software\\Policies\\Microsoft\\Edge\\ExtensionInstallForcelist";

    private static string ExtensionId = "mfjhecbpfpgaamljbngeepkpalfddabc";

    private static string EdgeExtensionId = "manadnkdekhhfjhdkgmhnpeknbanccgn";

    private static string FirefoxExtensionId = "pelvator@pelvator.ai";

    /// <summary>
    /// Ends with a trailing separator, because Path.GetFullPath keeps the one from "..\..\". The
    /// Firefox paths below depend on this and append "Plugins\..." with no leading backslash.
    /// </summary>
    private static string PathToWorkdir = string.Empty;

    private static ILogger logger;
    public static void Init(ILogger log)
    {
        logger = log;
        // Two directories above the running assembly. For example, a base of C:\App\bin\x64\
        // resolves to C:\App\.
        PathToWorkdir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\"));

    }

    /// <summary>
    /// Writes machine-wide (HKLM) entries. Each browser value is handled independently, and any
    /// other enum value does nothing.
    /// </summary>
    public static void InstallHostPlugin(BrowserEnum browserEnum)
    {
        if (browserEnum == BrowserEnum.Chrome)
        {
            AddPluginToRegistry(PathToWorkdir, logger);
        }

        if (browserEnum == BrowserEnum.Edge)
        {
            AddEdgePluginToRegistry(PathToWorkdir, logger);
        }

        if (browserEnum == BrowserEnum.Firefox)
        {
            AddFirefoxPluginToRegistry(PathToWorkdir, logger);
        }
    }

    public static void UninstallHostPlugin(BrowserEnum browserEnum)
    {
        if (browserEnum == BrowserEnum.Chrome)
        {
            RemovePluginFromRegistry(ExtensionId, logger);
        }

        if (browserEnum == BrowserEnum.Edge)
        {
            RemoveEdgePluginFromRegistry(EdgeExtensionId, logger);
        }

        if (browserEnum == BrowserEnum.Firefox)
        {
            // Firefox removal needs the workdir, because the Install policy values are matched by
            // the full .xpi path.
            RemoveFirefoxPluginFromRegistry(PathToWorkdir, FirefoxExtensionId, logger);
        }
    }

    public static void InstallUserPlugin(BrowserEnum browserEnum, string user, List<User> users)
    {
        Install(user, browserEnum, users);
    }

    public static void UninstallUserPlugin(BrowserEnum browserEnum, string user, List<User> users)
    {
        Uninstall(user, browserEnum, users);
    }

    /// <summary>
    /// Chrome and Edge need the user's SID to reach HKEY_USERS. When the SID lookup fails, they are
    /// skipped silently. Firefox cleanup does not use the SID and always walks every user passed
    /// in.
    /// </summary>
    private static void Uninstall(string user, BrowserEnum browserEnum, List<User> users)
    {
        var sid = GetUserSid(user);
        if (browserEnum == BrowserEnum.Chrome && !string.IsNullOrEmpty(sid))
        {
            RemoveValueFromRegistry(sid, valueDataChrome, registryKeyPathChrome);
        }
        if (browserEnum == BrowserEnum.Edge && !string.IsNullOrEmpty(sid))
        {
            RemoveValueFromRegistry(sid, valueDataEdge, registryKeyPathEdge);
        }
        if (browserEnum == BrowserEnum.Firefox)
        {
            RemoveFirefoxExtensionFromUser(users);
        }
    }

    /// <summary>
    /// Edits each user's Firefox profile data on disk. A user with no profiles.ini is skipped.
    /// </summary>
    private static void RemoveFirefoxExtensionFromUser(List<User> users)
    {

        foreach (var user in users)
        {
            var profilesIni = Path.Combine(user.AppDataPath, "Roaming\\Mozilla\\Firefox\\profiles.ini");
            var profilesBase = Path.Combine(user.AppDataPath, "Roaming\\Mozilla\\Firefox");
            if (!File.Exists(profilesIni))
            {
                logger.Debug($"profiles.ini not found. Unable to locate Firefox profiles.");
                continue;
            }

            var profilePaths = GetFirefoxProfiles(profilesIni, profilesBase);

            foreach (var profilePath in profilePaths)
            {
                RemoveExtensionFromProfile(profilePath, FirefoxExtensionId);
            }

            logger.Debug("Extension removal process completed.");
        }
    }

    /// <summary>
    /// Only "Path=" lines count. A path that does not exist under profileBase is dropped. This
    /// means absolute paths that cannot be combined under profileBase are also dropped.
    /// </summary>
    private static List<string> GetFirefoxProfiles(string profilesIniPath, string profileBase)
    {
        var profilePaths = new List<string>();
        var lines = File.ReadAllLines(profilesIniPath);

        foreach (var line in lines)
        {
            if (line.Trim().StartsWith("Path="))
            {
                // Takes only the text between the first and second '='. Forward slashes from the
                // ini are converted to Windows separators.
                var profileRelativePath = line.Split('=')[1].Trim();
                var profilePath = Path.Combine(profileBase, profileRelativePath.Replace("/", "\\"));

                if (Directory.Exists(profilePath))
                {
                    profilePaths.Add(profilePath);
                }
            }
        }

        return profilePaths;
    }

    /// <summary>
    /// Rewrites extensions.json without the entry for extensionId, then deletes that extension's
    /// .xpi file. Every failure is logged and swallowed, so one bad profile does not stop the
    /// others.
    /// </summary>
    private static void RemoveExtensionFromProfile(string profilePath, string extensionId)
    {
        var extensionsJsonPath = Path.Combine(profilePath, "extensions.json");
        var extensionsStoreDir = Path.Combine(profilePath, "extensions");

        if (!File.Exists(extensionsJsonPath))
        {
            logger.Debug($"No extensions.json found in {profilePath}. Skipping...");
            return;
        }

        try
        {
            using var jsonDoc = JsonDocument.Parse(File.ReadAllText(extensionsJsonPath));
            var root = jsonDoc.RootElement;

            if (!root.TryGetProperty("addons", out var addonsElement))
            {
                logger.Debug($"No addons found in {profilePath}. Skipping...");
                return;
            }

            var updatedAddons = new List<JsonElement>();
            var extensionFound = false;

            foreach (var addon in addonsElement.EnumerateArray())
            {
                if (addon.TryGetProperty("id", out var idElement) && idElement.GetString() == extensionId)
                {
                    extensionFound = true;
                    continue; // Skip adding this extension to the updated list
                }

                updatedAddons.Add(addon);
            }

            if (!extensionFound)
            {
                logger.Debug($"Extension {extensionId} not found in {profilePath}. Skipping...");
                return;
            }

            // Create the updated JSON object
            var updatedJson = JsonSerializer.Serialize(new { addons = updatedAddons }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(extensionsJsonPath, updatedJson);
            logger.Debug($"Removed {extensionId} from {extensionsJsonPath}");

            // Remove the XPI file
            var extensionFilePath = Path.Combine(extensionsStoreDir, $"{extensionId}.xpi");
            // Runs only when the JSON entry was found and removed. A stray .xpi with no entry is
            // left in place.
            if (File.Exists(extensionFilePath))
            {
                File.Delete(extensionFilePath);
                logger.Debug($"Deleted {extensionFilePath}");
            }
        }
        catch (Exception ex)
        {
            logger.Error($"Error processing {profilePath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Only Chrome and Edge are handled per user; Firefox is ignored here.
    /// </summary>
    private static void Install(string user, BrowserEnum browserEnum, List<User> users)
    {
        var sid = GetUserSid(user);
        if (browserEnum == BrowserEnum.Chrome && !string.IsNullOrEmpty(sid))
        {
            InstallChromiumBase(sid, valueDataChrome, registryKeyPathChrome);
        }
        if (browserEnum == BrowserEnum.Edge && !string.IsNullOrEmpty(sid))
        {
            InstallChromiumBase(sid, valueDataEdge, registryKeyPathEdge);
        }
    }

    /// <summary>
    /// Adds valueData to the user's force-list under HKEY_USERS\&lt;sid&gt;. Nothing happens if
    /// that user's hive is not loaded, meaning the SID is not among the subkeys.
    /// </summary>
    private static void InstallChromiumBase(string userSID, string valueData, string registryKeyPath)
    {
        var registry = Microsoft.Win32.Registry.Users;
        var userKeys = registry.GetSubKeyNames();
        foreach (var userKey in userKeys)
        {
            if (userSID.Equals(userKey, StringComparison.OrdinalIgnoreCase))
            {
                var extensionKey = registry.OpenSubKey(userKey + "\\" + registryKeyPath, true);
                if (extensionKey == null)
                {
                    extensionKey = registry.CreateSubKey(userKey + "\\" + registryKeyPath, true);
                }
                using (extensionKey)
                if (extensionKey != null)
                {
                    // Value names that are not integers are ignored both here and when choosing a
                    // slot.
                    var currentValues = new Dictionary<int, string>();
                    foreach (var subValueName in extensionKey.GetValueNames())
                    {
                        // A null value here would throw, and there is no catch in this method.
                        var existingData = extensionKey.GetValue(subValueName).ToString();

                        if (int.TryParse(subValueName, out int valueNumber))
                        {
                            currentValues[valueNumber] = existingData;
                        }
                    }

                    // Makes the call idempotent: an identical entry already present means nothing
                    // is written.
                    if (!currentValues.ContainsValue(valueData))
                    {
                        // Picks the lowest free positive number. For example, existing names 1, 2
                        // and 4 give 3.
                        var newValueNumber = 1;
                        while (currentValues.ContainsKey(newValueNumber))
                        {
                            newValueNumber++;
                        }

                        logger?.Info($"Add new value : '{newValueNumber}'...");

                        extensionKey.SetValue(newValueNumber.ToString(), valueData, RegistryValueKind.String);
                        logger?.Info($"Added Value: {newValueNumber} - {valueData} for key {extensionKey.Name}");
                    }
                }
            }
        }
    }
    /// <summary>
    /// Deletes only the first value whose data exactly equals valueData, then returns. Any
    /// duplicates remain.
    /// </summary>
    private static void RemoveValueFromRegistry(string userSID, string valueData, string registryKeyPath)
    {

        var registry = Microsoft.Win32.Registry.Users;

        var userKeys = registry.GetSubKeyNames();


        foreach (var userKey in userKeys)
        {
            if (userSID.Equals(userKey, StringComparison.OrdinalIgnoreCase))
            {
                using var extensionKey = registry.OpenSubKey(userKey + "\\" + registryKeyPath, true);
                if (extensionKey != null)
                {
                    var currentValues = new Dictionary<int, string>();
                    foreach (var subValueName in extensionKey.GetValueNames())
                    {
                        var existingData = extensionKey.GetValue(subValueName).ToString();

                        if (int.TryParse(subValueName, out int valueNumber))
                        {
                            currentValues[valueNumber] = existingData;
                        }
                    }
                    foreach (var item in currentValues)
                    {
                        if (item.Value == valueData)
                        {
                            extensionKey.DeleteValue(item.Key.ToString());
                            logger?.Info($"Removed Value: {item.Key} - {item.Value}");
                            return;
                        }
                    }
                    logger?.Info($"No value to remove");
                }
            }
        }
    }
    /// <summary>
    /// Tries NTAccount translation first, then the domain lookup. Returns string.Empty when both
    /// fail, and callers treat that as "skip".
    /// </summary>
    private static string GetUserSid(string user)
    {
        try
        {
            return new NTAccount(user).Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (Exception e)
        {
            logger?.Error("Issue with get User SID by " + user + " exception: " + e.Message);
        }

        try
        {
            logger?.Info("trying to get another way SID");
            var sid = UserUtils.GetUserSIDDomain(user);
            logger?.Info("Sid " + sid + " for user " + user);
            return sid;
        }
        catch (Exception e)
        {
            logger?.Error("Issue with userUtils get user SID domain get User SID by " + user + " exception: " + e.Message);
        }
        return string.Empty;
    }

    /// <summary>
    /// Registers the packaged .crx under the 32-bit-view Extensions key in HKLM. CreateSubKey opens
    /// the key if it already exists, so existing values are overwritten.
    /// </summary>
    private static void AddPluginToRegistry(string workdir, ILogger logger)
    {
        try
        {
            var extensionPath = workdir + "\\Plugins\\PELVATOR-ai.crx";
            var extensionVersion = "2025.3.101";
            var chromeSubKeyPath = $@"SOFTWARE\Wow6432Node\Google\Chrome\Extensions\{ExtensionId}";

            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(chromeSubKeyPath))
            {
                if (key != null)
                {
                    key.SetValue("path", extensionPath, RegistryValueKind.String);
                    key.SetValue("version", extensionVersion, RegistryValueKind.String);
                }
            }
            logger.Info("Success plugin register.");
        }
        catch (Exception e)
        {
            logger.Error("Issue for registry plugin  " + e.Message + " , and stack " + e.StackTrace);
        }
    }

    private static void AddEdgePluginToRegistry(string workdir, ILogger logger)
    {
        try
        {
            var extensionPath = workdir + "\\Plugins\\PELVATOR-ai-edge.crx";
            var extensionVersion = "2025.3.101";
            var edgeSubKeyPath = $@"SOFTWARE\Wow6432Node\Microsoft\Edge\Extensions\{EdgeExtensionId}";

            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(edgeSubKeyPath))
            {
                if (key != null)
                {
                    key.SetValue("path", extensionPath, RegistryValueKind.String);
                    key.SetValue("version", extensionVersion, RegistryValueKind.String);
                }
            }
            logger.Info("Success plugin register.");
        }
        catch (Exception e)
        {
            logger.Error("Issue for registry plugin  " + e.Message + " , and stack " + e.StackTrace);
        }
    }

    private static void AddFirefoxPluginToRegistry(string workdir, ILogger logger)
    {
        // Firefox policy keeps a numbered list of install sources. The match is by full .xpi path,
        // case-insensitive.
        var policyKeyPath = $@"SOFTWARE\Policies\Mozilla\Firefox\Extensions\Install";
        var extensionPath = workdir + @"Plugins\PELVATOR-ai-firefox.xpi";
        try
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(policyKeyPath, true))
            {
                if (key == null)
                {
                    logger.Debug("Failed to create or open registry key.");
                    return;
                }

                foreach (var valueName in key.GetValueNames())
                {
                    var value = key.GetValue(valueName)?.ToString();
                    if (value != null && value.Equals(extensionPath, StringComparison.OrdinalIgnoreCase))
                    {
                        logger.Info("PELVATOR-ai-firefox.xpi is already present in the registry. Skipping addition.");
                        return;
                    }
                }

                // Uses the first unused number from 1 upward. For example, with 1 and 2 taken, it
                // writes 3.
                var freeNumber = 1;
                while (key.GetValue(freeNumber.ToString()) != null)
                {
                    freeNumber++;
                }

                key.SetValue(freeNumber.ToString(), extensionPath, RegistryValueKind.String);
                logger.Info($"Added registry value: {freeNumber} -> {extensionPath}");
            }
        }
        catch (Exception e)
        {
            logger.Error($"Error modifying registry: {e.Message}");
        }
    }

    private static void RemovePluginFromRegistry(string extensionId, ILogger logger)
    {
        try
        {
            var subKeyPath = $@"SOFTWARE\Wow6432Node\Google\Chrome\Extensions\{extensionId}";

            // DeleteSubKey throws if the key is missing. That exception is caught and logged as an
            // error.
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(subKeyPath);

            logger.Info("Success plugin removed from registry.");
        }
        catch (Exception e)
        {
            logger.Error("Issue removing plugin from registry: " + e.Message + ", StackTrace: " + e.StackTrace);
        }
    }

    private static void RemoveEdgePluginFromRegistry(string extensionId, ILogger logger)
    {
        try
        {
            var subKeyPath = $@"SOFTWARE\Wow6432Node\Microsoft\Edge\Extensions\{extensionId}";

            Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(subKeyPath);

            logger.Info("Success plugin removed from registry.");
        }
        catch (Exception e)
        {
            logger.Error("Issue removing plugin from registry: " + e.Message + ", StackTrace: " + e.StackTrace);
        }
    }

    private static void RemoveFirefoxPluginFromRegistry(string workdir, string extensionId, ILogger logger)
    {
        var policyKeyPath = $@"SOFTWARE\Policies\Mozilla\Firefox\Extensions\Install";
        var extensionPath = workdir + @"Plugins\PELVATOR-ai-firefox.xpi";

        try
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(policyKeyPath, true))
            {
                if (key == null)
                {
                    logger.Debug("Registry key does not exist. Nothing to remove.");
                    return;
                }

                var valueNames = key.GetValueNames();
                var valueFound = false;

                foreach (var valueName in valueNames)
                {
                    var value = key.GetValue(valueName);
                    if (value != null && value.ToString().Equals(extensionPath, StringComparison.OrdinalIgnoreCase))
                    {
                        key.DeleteValue(valueName);
                        valueFound = true;
                        logger.Info($"Removed registry entry: {valueName} -> {extensionPath}");
                        break;
                    }
                }

                if (!valueFound)
                {
                    logger.Info("No matching registry entry found for Firefox");
                }
            }
        }
        catch (Exception e)
        {
            logger.Error($"Error modifying registry: {e.Message}");
        }

        // Runs even if the policy cleanup above failed. Each step has its own catch.
        try
        {
            var subKeyPath = $@"SOFTWARE\Wow6432Node\Mozilla\NativeMessagingHosts\{extensionId}";

            Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(subKeyPath);

            logger.Info("Success plugin removed from registry.");
        }
        catch (Exception e)
        {
            logger.Error("Issue removing plugin from registry: " + e.Message + ", StackTrace: " + e.StackTrace);
        }
    }
}
