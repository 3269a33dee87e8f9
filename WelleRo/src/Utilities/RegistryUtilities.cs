/*
 * Deletes service folders under the local machine's Services key. Reads, writes and removes named
 * values under the current user's keys. Each method opens its key for that one call and disposes
 * it afterwards.
 */
namespace WelleRo.Utilities
{
    using System;
    using Microsoft.Win32;

    /// <summary>
    /// Registry operations on the machine's and the current user's registry.
    /// </summary>
    public class RegistryUtilities : IRegistryUtilities
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        public bool DeleteLocalMachineRegFolder(string name)
        {
            try
            {
                // The name is appended to the Services key path. With throwOnMissingSubKey set to
                // false, a folder that is already missing counts as deleted and gives true.
                Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + @"\" + name, throwOnMissingSubKey: false);
                return true;
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is System.Security.SecurityException || e is System.IO.IOException)
            {
                return false;
            }
        }

        public bool IsRegValueSet<T>(string key, string name)
        {
            using (var registryKey = Registry.CurrentUser.OpenSubKey(key))
            {
                // A missing key gives null, and null is never of type T, so the result is false.
                return registryKey?.GetValue(name) is T;
            }
        }

        public void SetRegKey(string key, string name, object value)
        {
            using (var registryKey = Registry.CurrentUser.CreateSubKey(key))
            {
                registryKey.SetValue(name, value);
            }
        }

        public void RemoveRegValue(string key, string name)
        {
            using (var registryKey = Registry.CurrentUser.OpenSubKey(key, writable: true))
            {
                registryKey?.DeleteValue(name, throwOnMissingValue: false);
            }
        }
    }
}
