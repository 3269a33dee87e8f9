// Stand-in for the Windows API Code Pack's shell types (not served): the known folders the project
// opens. The Apps folder lists the installed packages (from the package-manager stand-in) and the
// shortcuts (.lnk) in the Start menu's Programs folders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.Management.Deployment;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public interface IKnownFolder : IEnumerable<ShellObject>
    {
        string Path { get; }
    }

    public static class KnownFolders
    {
        public static IKnownFolder Windows => new FileSystemKnownFolder(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
    }

    public static class KnownFolderHelper
    {
        static readonly Guid AppsFolderId = new Guid("{1e87508d-89c2-42f0-8a7e-645a0f50ca58}");

        public static IKnownFolder FromKnownFolderId(Guid knownFolderId)
        {
            // Any ID but the Apps folder's throws here, unlike the Code Pack, which resolves every
            // known folder registered with the system.
            if (knownFolderId != AppsFolderId)
            {
                throw new ArgumentException("Not a known folder of this stand-in: " + knownFolderId);
            }
            return new AppsFolder();
        }
    }

    class FileSystemKnownFolder : IKnownFolder
    {
        public FileSystemKnownFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public IEnumerator<ShellObject> GetEnumerator()
        {
            // Entries carry no properties in this stub, so each GetProperty gives a null value,
            // unlike the Code Pack's shell items.
            return Directory.EnumerateFileSystemEntries(Path).Select(entry => new ShellObject(System.IO.Path.GetFileName(entry), new Dictionary<string, object>())).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    class AppsFolder : IKnownFolder
    {
        public string Path => string.Empty;

        public IEnumerator<ShellObject> GetEnumerator()
        {
            var packages = new PackageManager().FindPackagesForUserWithPackageTypes(string.Empty, PackageTypes.Main)
                .Select(package => new ShellObject(package.DisplayName ?? package.Id.Name, new Dictionary<string, object> { ["System.AppUserModel.PackageFullName"] = package.Id.FullName }));
            var shortcuts = new[] { Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.Programs }
                .Select(Environment.GetFolderPath)
                .Where(folder => folder.Length > 0 && Directory.Exists(folder))
                .SelectMany(folder => Directory.EnumerateFiles(folder, "*.lnk", SearchOption.AllDirectories))
                .Select(Shortcut.Read);
            return packages.Concat(shortcuts).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
