/*
 * Removes a forced-install browser extension entry from one user's registry policy. The user name
 * is turned into a SID, and the matching ExtensionInstallForcelist key under HKEY_USERS is
 * searched for a value whose data equals the Chrome or Edge entry. Only Chrome and Edge are
 * handled, and any other browserEnum removes nothing. Logging goes through a static logger and is
 * skipped while it is null.
 */
namespace EvdaVex;

using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Security.Principal;

using GarleVik;
using GarleVik.Log;
using GarleVik.Utils;

public class PluginUninstaller
{
    private static ILogger logger;

    private static string valueDataChrome =
        "mfjhecbpfpgaamljbngeepkpalfddabc;https://clients2.google.com/service/update2/crx";

    private static string valueDataEdge =
        "manadnkdekhhfjhdkgmhnpeknbanccgn;https://edge.microsoft.com/extensionwebstorebase/v1/crx";

    private static string registryKeyPathChrome = "Software\\Policies\\Google\\Chrome\\ExtensionInstallForcelist";
    private static string registryKeyPathEdge = "Software\\Policies\\Microsoft\\Edge\\ExtensionInstallForcelist";
    private static string ExtensionId = "mfjhecbpfpgaamljbngeepkpalfddabc";
    private static string EdgeExtensionId = "manadnkdekhhfjhdkgmhnpeknbanccgn";
    private static string FirefoxExtensionId = "pelvator@pelvator.ai";
    private static string PathToWorkdir = string.Empty;

    public static void UninstallUserPlugin(BrowserEnum browserEnum, string user)
    {
        Uninstall(user, browserEnum);
    }

    private static void Uninstall(string user, BrowserEnum browserEnum)
    {
        string userSID = GetUserSid(user);
        if (browserEnum == BrowserEnum.Chrome)
        {
            RemoveValueFromRegistry(userSID, valueDataChrome, registryKeyPathChrome);
        }

        if (browserEnum == BrowserEnum.Edge)
        {
            RemoveValueFromRegistry(userSID, valueDataEdge, registryKeyPathEdge);
        }
        
    }

    /// <summary>
    /// HKEY_USERS lists only loaded user hives, so a user whose hive is not loaded is passed over
    /// without a message, and an empty SID from GetUserSid matches no subkey either.
    /// </summary>
    private static void RemoveValueFromRegistry(string userSID, string valueData, string registryKeyPath)
    {
        RegistryKey usersKey = Registry.Users;
        foreach (string subKeyName in usersKey.GetSubKeyNames())
        {
            if (userSID.Equals(subKeyName))
            {
                using RegistryKey key = usersKey.OpenSubKey(subKeyName + "\\" + registryKeyPath, true);
                if (key != null)
                {
                    Dictionary<int, string> entries = new Dictionary<int, string>();

                    foreach (string valueName in key.GetValueNames())
                    {
                        string value = key.GetValue(valueName).ToString();

                        // Forcelist values are named 1, 2, 3 and so on, with data of the form
                        // id;update-url, so values with non-numeric names are ignored.
                        if (int.TryParse(valueName, out int numKey))
                        {
                            entries[numKey] = value;
                        }
                    }

                    foreach (var entry in entries)
                    {
                        // Data must match exactly, and only the first match is deleted before
                        // returning, so a duplicate entry under another number would remain.
                        if (entry.Value == valueData)
                        {
                            key.DeleteValue($"{entry.Key}");
                            logger?.Info($"Removed Value: {entry.Key} - {entry.Value}");
                            return;
                        }
                    }

                    logger?.Info("No value to remove");
                }
            }
        }
    }

    /// <summary>
    /// Tries NTAccount translation first, then UserUtils.GetUserSIDDomain; if both throw it returns
    /// an empty string, which makes the registry search find nothing.
    /// </summary>
    private static string GetUserSid(string user)
    {
        try
        {
            NTAccount ntAccount = new NTAccount(user);
            return ((SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier))).Value;
        }
        catch (Exception ex)
        {
            logger?.Error($"Issue with get User SID by {user} exception: {ex.Message}");
        }

        try
        {
            logger?.Info("trying to get another way SID");
            return UserUtils.GetUserSIDDomain(user);
        }
        catch (Exception ex)
        {
            logger?.Error($"Issue with userUtils get user SID domain get User SID by {user} exception: {ex.Message}");
        }

        return String.Empty;
    }
}
