namespace WelleRo.Utilities
{
    using System;
    using Microsoft.Win32;

    /// <summary>
    /// Registry operations on the machine's registry.
    /// </summary>
    public class RegistryUtilities : IRegistryUtilities
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        public bool DeleteLocalMachineRegFolder(string name)
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + @"\" + name, throwOnMissingSubKey: false);
                return true;
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is System.Security.SecurityException || e is System.IO.IOException)
            {
                return false;
            }
        }
    }
}
