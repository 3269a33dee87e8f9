/*
 * Lists the packages installed for the current user through the Windows PackageManager and copies
 * each one's identity, install folder, version and flags into a WindowsPackage. The list is filled
 * eagerly, so callers receive a snapshot rather than a live query.
 */
namespace WelleRo.Utilities
{
    using System;
    using System.Collections.Generic;
    using global::Windows.ApplicationModel;
    using global::Windows.Management.Deployment;

    public class WindowsPackageManagerUtilities : IWindowsPackageManagerUtilities
    {
        public IEnumerable<IWindowsPackage> FindPackages()
        {
            // Created before the platform check so the method returns an empty list, not null,
            // when the check fails.
            List<WindowsPackage> windowsPackages = new List<WindowsPackage>();

            // Only Win32NT at version 6.2.9200 or later reaches PackageManager; any other platform
            // or a lower version skips the query.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(6, 2, 9200, 0))
            {
                PackageManager packageManager = new PackageManager();
                // FindPackagesForUser with an empty user id lists packages for the current user,
                // which needs no elevated rights.
                foreach (Package windowsPackage in packageManager.FindPackagesForUser(string.Empty))
                {
                    // The package version is copied part by part into a System.Version, widening
                    // each part to int, so callers need no Windows Runtime types.
                    WindowsPackage teltaLixPackage = new WindowsPackage()
                    {
                        InstalledFolderPath = windowsPackage.InstalledLocation.Path,
                        PackageIdFamilyName = windowsPackage.Id.FamilyName,
                        PackageIdFullName = windowsPackage.Id.FullName,
                        PackageIdName = windowsPackage.Id.Name,
                        PackageIdPublisher = windowsPackage.Id.Publisher,
                        PackageIdPublisherId = windowsPackage.Id.PublisherId,
                        PackageIdResourceId = windowsPackage.Id.ResourceId,
                        PackageIdVersion = new Version(windowsPackage.Id.Version.Major, windowsPackage.Id.Version.Minor, windowsPackage.Id.Version.Build, windowsPackage.Id.Version.Revision),
                        PackageIsBundle = windowsPackage.IsBundle,
                        PackageIsDevelopmentMode = windowsPackage.IsDevelopmentMode,
                        PackageIsFramework = windowsPackage.IsFramework,
                        PackageIsResourcePackage = windowsPackage.IsResourcePackage,
                    };
                    windowsPackages.Add(teltaLixPackage);
                }
            }

            return windowsPackages;
        }
    }
}
