/*
 * Reads one registry value from a single backslash path: an optional "64\" or "32\" prefix picks
 * the registry view, the first segment names the hive (any unmatched name, HKEY_LOCAL_MACHINE
 * included, falls to LocalMachine), the last segment is the value name and those between form the
 * subkey.
 */
using Microsoft.Win32;

namespace HaloBatch
{
    public static class Reg
    {
        /// <summary>
        /// Reads a registry value given as [64\ or 32\]HIVE\key\path\value and returns its text,
        /// or "" when absent.
        /// </summary>
        public static string GetReg(string path)
        {
            RegistryView view = RegistryView.Default;
            if (path.StartsWith(@"64\"))
                view = RegistryView.Registry64;
            else if (path.StartsWith(@"32\"))
                view = RegistryView.Registry32;
            if (view != RegistryView.Default)
                path = path.Substring(3);
            string[] parts = path.Split('\\');
            RegistryHive hive = RegistryHive.LocalMachine;
            switch (parts[0])
            {
                case "HKEY_CLASSES_ROOT": hive = RegistryHive.ClassesRoot; break;
                case "HKEY_CURRENT_USER": hive = RegistryHive.CurrentUser; break;
                case "HKEY_USERS": hive = RegistryHive.Users; break;
                case "HKEY_CURRENT_CONFIG": hive = RegistryHive.CurrentConfig; break;
            }
            // For "HKEY_CURRENT_USER\Software\X\V" the joined parts 1 to Length-2 give subkey
            // "Software\X", and V is read below; a missing key or a missing value both yield "".
            using (RegistryKey key = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(string.Join("\\", parts, 1, parts.Length - 2)))
            {
                object val = key == null ? null : key.GetValue(parts[parts.Length - 1]);
                return val == null ? "" : val.ToString();
            }
        }
    }
}
