/*
 * A settable record of an installed Windows app package: the parts of its package identity, the
 * folder it is installed in, and flags telling what kind of package it is.
 */
namespace WelleRo.Utilities
{
    using System;

    /// <summary>
    /// An installed Windows app package.
    /// </summary>
    public interface IWindowsPackage
    {
        string PackageIdName { get; set; }

        Version PackageIdVersion { get; set; }

        string PackageIdResourceId { get; set; }

        string PackageIdPublisher { get; set; }

        string PackageIdPublisherId { get; set; }

        string PackageIdFullName { get; set; }

        string PackageIdFamilyName { get; set; }

        bool PackageIsFramework { get; set; }

        string InstalledFolderPath { get; set; }

        bool PackageIsBundle { get; set; }

        bool PackageIsDevelopmentMode { get; set; }

        bool PackageIsResourcePackage { get; set; }
    }
}
