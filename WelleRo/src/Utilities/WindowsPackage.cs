namespace WelleRo.Utilities
{
    using System;

    /// <summary>
    /// Class representing the native <see cref="Windows.ApplicationModel.Package"/> object.
    /// </summary>
    public class WindowsPackage : IWindowsPackage
    {
        /// <summary>
        /// Gets or sets the simple name of the <see cref="Windows.ApplicationModel.Package"/>.
        /// </summary>
        public string PackageIdName { get; set; }

        /// <summary>
        /// Gets or sets a <see cref="Version"/> object containing the version number for the package.
        /// </summary>
        public Version PackageIdVersion { get; set; }

        /// <summary>
        /// Gets or sets the resource identifier of the <see cref="Windows.ApplicationModel.Package"/>.
        /// </summary>
        public string PackageIdResourceId { get; set; }

        /// <summary>
        /// Gets or sets the Publisher of the <see cref="Windows.ApplicationModel.Package"/>.
        /// </summary>
        public string PackageIdPublisher { get; set; }

        /// <summary>
        /// Gets or sets the Publisher hash for the <see cref="Windows.ApplicationModel.Package"/>.
        /// </summary>
        public string PackageIdPublisherId { get; set; }

        /// <summary>
        /// Gets or sets the full, unique package identifier for the <see cref="Windows.ApplicationModel.Package"/>.
        /// </summary>
        public string PackageIdFullName { get; set; }

        /// <summary>
        /// Gets or sets the Package family name.
        /// </summary>
        public string PackageIdFamilyName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the <see cref="Windows.ApplicationModel.Package"/> is a framework package.
        /// </summary>
        public bool PackageIsFramework { get; set; }

        /// <summary>
        /// Gets or sets the physical path to the root folder of the installed <see cref="Windows.ApplicationModel.Package"/>.
        /// </summary>
        public string InstalledFolderPath { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the <see cref="Windows.ApplicationModel.Package"/> is a bundle.
        /// </summary>
        public bool PackageIsBundle { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the package is in development mode.
        /// </summary>
        public bool PackageIsDevelopmentMode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the <see cref="Windows.ApplicationModel.Package"/> is a resource package.
        /// </summary>
        public bool PackageIsResourcePackage { get; set; }
    }
}
