// Stand-in for the WinRT package-manager types (not served for net48): an installed app package,
// read from its folder name and manifest.

using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public class Package
    {
        internal Package(string installedPath)
        {
            InstalledLocation = new StorageFolder(installedPath);
            // Folder names are package full names: Name_Version_Architecture_ResourceId_PublisherId.
            var parts = System.IO.Path.GetFileName(installedPath).Split('_');
            var version = Version.Parse(parts[1]);
            var manifestPath = System.IO.Path.Combine(installedPath, "AppxManifest.xml");
            var manifest = File.Exists(manifestPath) ? XDocument.Load(manifestPath) : null;
            // Without a manifest, Publisher is empty, which WinRT, reading the registered
            // manifest, does not give.
            Id = new PackageId
            {
                Name = parts[0],
                Version = new PackageVersion { Major = (ushort)version.Major, Minor = (ushort)version.Minor, Build = (ushort)Math.Max(version.Build, 0), Revision = (ushort)Math.Max(version.Revision, 0) },
                ResourceId = parts[3],
                PublisherId = parts[4],
                FullName = System.IO.Path.GetFileName(installedPath),
                FamilyName = parts[0] + "_" + parts[4],
                Publisher = (string)manifest?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Identity")?.Attribute("Publisher") ?? string.Empty
            };
            IsFramework = string.Equals((string)manifest?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Framework"), "true", StringComparison.OrdinalIgnoreCase);
            IsBundle = parts[3] == "~";
            IsResourcePackage = parts[3].Length > 0 && !IsBundle;
            var properties = manifest?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Properties")?.Elements();
            // The manifest's text as written, so a resource reference such as ms-resource: stays
            // unresolved where WinRT resolves it; null without a manifest.
            DisplayName = (string)properties?.FirstOrDefault(e => e.Name.LocalName == "DisplayName");
            var logo = (string)properties?.FirstOrDefault(e => e.Name.LocalName == "Logo");
            Logo = logo == null ? null : new Uri(System.IO.Path.Combine(installedPath, logo));
        }

        public string DisplayName { get; }

        public string InstalledPath => InstalledLocation.Path;

        /// <summary>
        /// The manifest's logo file (without the scale the system would choose).
        /// </summary>
        public Uri Logo { get; }

        public PackageId Id { get; }

        public StorageFolder InstalledLocation { get; }

        public bool IsBundle { get; }

        /// <summary>
        /// Packages registered from a development folder are not among the installed folders.
        /// </summary>
        public bool IsDevelopmentMode => false;

        public bool IsFramework { get; }

        public bool IsResourcePackage { get; }
    }

    public class PackageId
    {
        public string FamilyName { get; internal set; }
        public string FullName { get; internal set; }
        public string Name { get; internal set; }
        public string Publisher { get; internal set; }
        public string PublisherId { get; internal set; }
        public string ResourceId { get; internal set; }
        public PackageVersion Version { get; internal set; }
    }

    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }
}
