/*
 * Reads single values from the Windows registry and turns every absence into a neutral default.
 * String lookups under the current user hive give an empty string, and the daylight-saving check
 * gives false when its key is missing.
 */
using System;
using Microsoft.Win32;

namespace App.Crypto.Support
{
    internal class RegistryReader
    {
        public static string ReadCurrentUserValue(string keyPath, string valueName)
        {
            return ReadValue(Registry.CurrentUser, keyPath, valueName);
        }

        private static string ReadValue(RegistryKey root, string keyPath, string valueName)
        {
            string value;
            RegistryKey key = root.OpenSubKey(keyPath);
            if (key == null)
            {
                return string.Empty;
            }

            try
            {
                // A missing value yields the supplied empty default, and any exception while
                // reading or converting is caught below and also becomes an empty string.
                value = key.GetValue(valueName, string.Empty).ToString();
            }
            catch(Exception)
            {
                value = string.Empty;
            }
            return value;
        }

        public static bool IsDaylightTimeDisabled()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\TimeZoneInformation");
            bool disabled = false;

            if (key != null)
            {
                // Only a stored value of exactly 1 counts as disabled; an absent value defaults to
                // 0 and gives false.
                disabled = ((int)key.GetValue("DynamicDaylightTimeDisabled", 0)) == 1;
                key.Close();
            }

            return disabled;
        }
    }
}
