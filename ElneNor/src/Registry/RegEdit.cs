/*
 * Static helpers that read, test and write the default, unnamed value of a subkey under a given
 * registry key object.
 */
using System;

namespace ElneNor.Registry
{
    public static class RegEdit
    {
        /// <summary>
        /// Returns null when the subkey is missing or has no default value; otherwise it returns
        /// the value's ToString text.
        /// </summary>
        public static string GetValue(object regClass, string key)
        {
            using var regKey = GetRegistryKey(regClass, key);
            var value = regKey?.GetValue(string.Empty);
            return value == null ? null : value.ToString();
        }
        
        public static bool ContainsValue(object regClass, string key, string value)
        {
            var regValue = GetValue(regClass, key);

            // This is a case-sensitive substring test, and a missing value gives false.
            return regValue == null ? false : regValue.Contains(value);
        }

        public static bool WriteValue(object regClass, string key, string value)
        {
            // A missing subkey gives false, because the key is opened for writing rather than
            // created.
            var regKey = GetRegistryKey(regClass, key, true);
            if (regKey == null)
            {
                return false;
            }
            regKey.SetValue(string.Empty, value);
            return true;
        }

        private static Microsoft.Win32.RegistryKey GetRegistryKey(object regClass, string key, bool writeable = false)
        {
            // An exact type check, so a null regClass throws NullReferenceException here before
            // the ArgumentException can be raised.
            if (regClass.GetType() != typeof(Microsoft.Win32.RegistryKey))
            {
                throw new ArgumentException($"{regClass.GetType()} is not a RegistryKey type");
            }
            return (regClass as Microsoft.Win32.RegistryKey)?.OpenSubKey(key, writeable);
        }
    }
}
