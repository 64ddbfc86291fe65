using Microsoft.Win32;

namespace QuavilorSystemManager
{
    /// <summary>
    /// Reads and writes single values under HKLM or HKCU keys in the default registry view.
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// Returns null where the key or the value is missing.
        /// </summary>
        public static object GetValue(RegistryHive hive, string name, string subKey)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey key = baseKey.OpenSubKey(subKey))
            {
                if (key == null) { return null; }
                return key.GetValue(name);
            }
        }

        public static string GetStringValue(RegistryHive hive, string name, string subKey)
        {
            object value = GetValue(hive, name, subKey);
            if (value == null) { return null; }
            return value.ToString();
        }

        /// <summary>
        /// Creates the key where it is missing.
        /// </summary>
        public static void SetValue(RegistryHive hive, string name, object value, RegistryValueKind kind, string subKey)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey key = baseKey.CreateSubKey(subKey))
            {
                key.SetValue(name, value, kind);
            }
        }
    }
}
