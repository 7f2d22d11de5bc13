/*
 * Reads and writes values under the Internet Explorer control-panel policy subkey in either the
 * current-user or the local-machine hive. The public rootSelector picks the hive for all calls.
 * Set and Get build a full path string from rootName and use Registry.SetValue and GetValue, while
 * Exists and Remove open the subkey from rootKey. Each one-argument overload passes an empty key,
 * meaning the policy subkey itself, and a non-empty key names a child below it.
 */
using System.Linq;
using Microsoft.Win32;

namespace ProxySettingsLock
{
    enum RegistryRoot
    {
        HKCU,
        HKLM,
    }
    internal static class ProxySettingPolicyRegistry
    {
        #region General
        public static RegistryRoot rootSelector = RegistryRoot.HKCU;
        /// <summary>
        /// Any selector other than HKLM maps to the current user. rootName uses the same mapping,
        /// so path-based and key-based calls reach the same hive.
        /// </summary>
        private static RegistryKey rootKey {
            get
            {
                switch (rootSelector)
                {
                    case RegistryRoot.HKLM:
                        return Registry.LocalMachine;
                    default:
                        return Registry.CurrentUser;
                }
            }
        }
        public static string rootName
        {
            get
            {
                switch (rootSelector)
                {
                    case RegistryRoot.HKLM:
                        return "HKEY_LOCAL_MACHINE";
                    default:
                        return "HKEY_CURRENT_USER";
                }
            }
        }
        /// <summary>
        /// Relative to the selected hive. It is public and mutable, so changing it redirects every
        /// operation.
        /// </summary>
        public static string subKey = @"Software\Policies\Microsoft\Internet Explorer\Control Panel";

        #endregion
        #region API
        public static void Set(string valueName, object value, RegistryValueKind valueKind = RegistryValueKind.Unknown)
        {
            Set("", valueName, value, valueKind);
        }
        public static void Set(string key, string valueName, object value, RegistryValueKind valueKind = RegistryValueKind.Unknown)
        {
            // The path starts with the hive name because Registry.SetValue takes an absolute path
            // and creates any missing key along it.
            var keyPath = rootName + @"\" + subKey;
            if (!string.IsNullOrEmpty(key))
            {
                keyPath += @"\" + key;
            }
            // Unknown (0) and None (-1) fall through, so only an explicit kind is passed on;
            // otherwise the kind is inferred from the value's type.
            if (valueKind > RegistryValueKind.Unknown)
            {
                Registry.SetValue(keyPath, valueName, value, valueKind);
            }
            else
            {
                Registry.SetValue(keyPath, valueName, value);
            }
        }

        public static void Remove(string valueName)
        {
            Remove("", valueName);
        }

        public static void Remove(string key, string valueName)
        {
            // Checking first turns removal of a missing value into a no-op instead of letting
            // DeleteValue throw.
            if (Exists(key, valueName))
            {
                var registrySubKey = subKey;
                if (!string.IsNullOrEmpty(key))
                {
                    registrySubKey += @"\" + key;
                }
                // Opened writable because DeleteValue needs write access. A missing subkey returns
                // null and nothing is removed.
                using (var registryKey = rootKey.OpenSubKey(registrySubKey, true))
                {
                    if (registryKey == null)
                    {
                        return;
                    }
                    registryKey.DeleteValue(valueName);
                }
            }
        }
        public static bool Exists(string valueName)
        {
            return Exists("", valueName);
        }
        public static bool Exists(string key, string valueName)
        {
            var registrySubKey = subKey;
            if (!string.IsNullOrEmpty(key))
            {
                registrySubKey += @"\" + key;
            }
            using (var registryKey = rootKey.OpenSubKey(registrySubKey, true))
            {
                // A missing policy subkey counts as the value not existing.
                if (registryKey == null)
                {
                    return false;
                }
                return registryKey.GetValueNames().Contains(valueName);
            }
        }
        public static object Get(string valueName)
        {
            return Get("", valueName);
        }
        public static object Get(string key, string valueName)
        {
            var keyPath = rootName + @"\" + subKey;
            if (!string.IsNullOrEmpty(key))
            {
                keyPath += @"\" + key;
            }
            // Returns null both when the key is missing and when the value is absent, because the
            // default given is null. Otherwise it returns the stored object, such as a boxed int
            // for a DWORD.
            return Registry.GetValue(keyPath, valueName, null);
        }
        #endregion
    }
}
