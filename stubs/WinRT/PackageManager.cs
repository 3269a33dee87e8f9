// Stand-in for the WinRT package-manager types (not served for net48): lists the packages
// installed in the system's app package folder.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        /// <summary>
        /// The folder holds the packages of every user, so the user's id chooses nothing here.
        /// </summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            var appsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
            if (!Directory.Exists(appsFolder))
            {
                return Enumerable.Empty<Package>();
            }

            return Directory.GetDirectories(appsFolder)
                .Where(folder => Path.GetFileName(folder).Split('_').Length == 5 && Version.TryParse(Path.GetFileName(folder).Split('_')[1], out _))
                .Select(folder => new Package(folder))
                .ToList();
        }

        public IEnumerable<Package> FindPackagesForUserWithPackageTypes(string userSecurityId, PackageTypes packageTypes)
        {
            return FindPackagesForUser(userSecurityId).Where(package => (packageTypes & PackageTypes.Main) != 0 && !package.IsFramework && !package.IsResourcePackage && !package.IsBundle);
        }
    }

    [Flags]
    public enum PackageTypes
    {
        Main = 1
    }
}
