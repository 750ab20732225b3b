using System;
using Microsoft.Win32;

namespace NorbeVo.Registry;

/// <summary>
/// Stateless Registry entity wrapper
/// </summary>
public static class RegEdit
{
    /// <summary>
    /// Reads the key's default (unnamed) value. A missing key gives null, but a missing default
    /// value makes ToString throw.
    /// </summary>
    public static string GetValue(object regClass, string key)
    {
        using var registryKey = GetRegistryKey(regClass, key);
        return registryKey?.GetValue(String.Empty).ToString();
    }
    
    /// <summary>
    /// A substring match, not equality.
    /// </summary>
    public static bool ContainsValue(object regClass, string key, string value) => GetValue(regClass, key)?.Contains(value) ?? false;

    public static bool WriteValue(object regClass, string key, string value)
    {
        using var registryKey = GetRegistryKey(regClass, key, true);
        if (registryKey == null)
        {
            return false;
        }

        registryKey.SetValue(String.Empty, value);
        return true;
    }

    /// <summary>
    /// Accepts only an exact RegistryKey instance. Any other type throws ArgumentException, and a
    /// null regClass throws NullReferenceException.
    /// </summary>
    private static RegistryKey GetRegistryKey(object regClass, string key, bool writeable = false)
    {
        if (regClass.GetType() != typeof(RegistryKey))
        {
            throw new ArgumentException($"{regClass.GetType()} is not a RegistryKey type");
        }

        return (regClass as RegistryKey)?.OpenSubKey(key, writeable);
    }

    /// <summary>
    /// Returns true only when the key did not exist and creation was attempted.
    /// </summary>
    public static bool CreateKey(object regClass, string key)
    {
        using var registryKey = GetRegistryKey(regClass, key, true);
        if (registryKey == null)
        {
            (regClass as RegistryKey)?.CreateSubKey(key)?.Dispose();
            return true;
        }

        return false;
    }
}
