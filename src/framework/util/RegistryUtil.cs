using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// A registry key's full name, hive included, and whether it lies in the 64-bit view.
    /// </summary>
    public class RegPath
    {
        public string Path { get; set; }
        public bool X64 { get; set; }
    }

    /// <summary>
    /// Registry look-ups by path.
    /// </summary>
    public static class RegistryUtil
    {
        public enum Hive
        {
            HKEY_CLASSES_ROOT,
            HKEY_CURRENT_USER,
            HKEY_LOCAL_MACHINE,
            HKEY_USERS
        }

        /// <summary>
        /// The keys under key, at any depth, that hold a value whose data equals value.
        /// </summary>
        public static List<RegPath> GetValueValuePaths(RegistryKey key, string value)
        {
            List<RegPath> paths = new List<RegPath>();
            if (key == null)
            {
                return paths;
            }
            foreach (string name in key.GetValueNames())
            {
                if (value.Equals(Convert.ToString(key.GetValue(name))))
                {
                    paths.Add(new RegPath { Path = key.Name, X64 = key.Name.IndexOf("Wow6432Node", StringComparison.OrdinalIgnoreCase) < 0 });
                    break;
                }
            }
            foreach (string subKeyName in key.GetSubKeyNames())
            {
                using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                {
                    paths.AddRange(GetValueValuePaths(subKey, value));
                }
            }
            return paths;
        }

        /// <summary>
        /// Takes the hive's name off the front of path and returns that hive.
        /// </summary>
        public static Hive GetHive(ref string path)
        {
            int separator = path.IndexOf('\\');
            string hiveName = separator < 0 ? path : path.Substring(0, separator);
            path = separator < 0 ? string.Empty : path.Substring(separator + 1);
            return (Hive)Enum.Parse(typeof(Hive), hiveName, true);
        }

        /// <summary>
        /// The named value of the key in the 64-bit view as a string, null when absent.
        /// </summary>
        public static string ReadRegKey64(Hive hive, string path, string name)
        {
            RegistryHive registryHive = (RegistryHive)Enum.Parse(typeof(RegistryHive), hive.ToString().Substring(5).Replace("_", string.Empty), true);
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64))
            using (RegistryKey key = baseKey.OpenSubKey(path))
            {
                return key == null ? null : Convert.ToString(key.GetValue(name));
            }
        }
    }
}
