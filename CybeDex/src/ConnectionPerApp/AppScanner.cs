/*
 * Builds a list of installed applications from the shell's Apps folder. Packaged apps are keyed by
 * package full name and desktop shortcuts by AppUserModel ID, and each entry holds a display name,
 * executable paths and an optional 32x32 icon. GetApplications loads the current user's main
 * packages into allPackages, then passes each folder entry to ProcessApp, which routes it by
 * whether it has a package full name. Packaged apps take their executables from AppxManifest.xml,
 * and shortcuts take their .exe target. Per-entry errors are logged and the entry skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Catel.IoC;
using WelleRo.TeltaLix;
using WelleRo.Utilities;
using Log;
using Windows.Management.Deployment;
using System.Xml.Linq;
using Microsoft.WindowsAPICodePack.Shell;
using System.Windows;
using System.Windows.Interop;

namespace CybeDex.ConnectionPerApp {
    public class AppScanner : IAppScanner {
        /// <summary>
        /// Filled by GetApplications and searched by ProcessUWPApp, so packaged entries can only be
        /// resolved during a scan.
        /// </summary>
        List<Windows.ApplicationModel.Package> allPackages;
        static readonly Guid FOLDERID_AppsFolder = new Guid( "{1e87508d-89c2-42f0-8a7e-645a0f50ca58}" );
        /// <summary>
        /// Resolved from the service locator on each access. logger may be null, hence the ?. on
        /// every log call.
        /// </summary>
        private IFileUtilities fileSystemUtilities => this.Resolve<IFileUtilities>();
        private IImageUtilities imageUtilities => this.Resolve<IImageUtilities>();
        private ILogger logger => this.GetServiceLocator().ResolveTypeAndReturnNullIfNotRegistered<ILogger>();

        private string _thisAppDirectory;
        /// <summary>
        /// Cached after the first read; used only to drop entries pointing at this application's
        /// directory.
        /// </summary>
        private string thisAppDirectory => _thisAppDirectory ?? (_thisAppDirectory = this.GetServiceLocator().ResolveTypeAndReturnNullIfNotRegistered<IInformation>().ApplicationPath);

        /// <summary>
        /// Finds all the apps that are installed on this system
        /// </summary>
        /// <param name="includeAppsIcon">Indicates whether the returned collection should include corresponding app icons</param>
        /// <returns>Collection of installed apps </returns>
        public Dictionary<string, (string appDisplayName, HashSet<string> appExecutables, object appIcon)> GetApplications( bool includeAppsIcon ) {
            var apps = new Dictionary<string, (string appDisplayName, HashSet<string> appExecutables, object appIcon)>();

            try {
                var packageManager = new PackageManager();
                // An empty user SID selects the current user. The list must be ready before the
                // loop because ProcessUWPApp searches it.
                allPackages = packageManager.FindPackagesForUserWithPackageTypes( String.Empty, Windows.Management.Deployment.PackageTypes.Main ).ToList();

                foreach ( var app in KnownFolderHelper.FromKnownFolderId( FOLDERID_AppsFolder ) as IKnownFolder ) {
                    ProcessApp( app, apps, includeAppsIcon );
                }
            } catch ( Exception ex ) {
                // ProcessApp catches per-entry errors, so this catch sees failures of the package
                // query or the folder enumeration. Entries collected so far are still returned.
                logger?.Log( AlertLevels.Error, $"An error occurred while scanning system for available apps: {ex}" );
            }

            logger?.Log( AlertLevels.Info, $"Scanning system for available apps finished. Total apps found: { apps.Count }."  );
            return apps;
        }

        void ProcessApp( ShellObject app, Dictionary<string, (string appDisplayName, HashSet<string> appExecutables, object appIcon)> apps, bool includeAppsIcon ) {
            try {
                var appName = app.ToString();
                if ( String.IsNullOrEmpty( appName ) ) {
                    return;
                }

                // A non-empty package full name marks a packaged app; anything else, including a
                // missing value, goes the desktop route.
                var packageFullName = app.Properties.GetProperty( "System.AppUserModel.PackageFullName" ).ValueAsObject?.ToString();

                if ( !String.IsNullOrEmpty( packageFullName ) ) {
                    ProcessUWPApp( packageFullName, appName, apps, includeAppsIcon );
                }
                else {
                    ProcessDesktopApp( app, appName, apps, includeAppsIcon );
                }
            } catch ( Exception ex ) {
                logger?.Log( AlertLevels.Error, $"Skipping app {app} due to the error: {ex}" );
            }
        }

        void ProcessUWPApp( string packageFullName, string appName, Dictionary<string, (string appDisplayName, HashSet<string> appExecutables, object appIcon)> apps, bool includeAppsIcon ) {
            // Several Apps-folder entries can share one package; the first one processed keeps the
            // key.
            if ( apps.ContainsKey( packageFullName ) ) {
                // Duplicate app entry for this package
                return;
            }

            var package = allPackages.Find( p => p.Id?.FullName == packageFullName );
            appName = package?.DisplayName ?? appName;
            if ( String.IsNullOrEmpty( appName ) ) {
                return;
            }

            var appInstalledPath = package.InstalledPath;
            if ( IsSystemFolder( appInstalledPath ) == true ) {
                return;
            }

            // An empty set excludes the package; it results from a missing or unreadable manifest
            // or from no existing .exe.
            var appExecutables = GetExecutablesFromAppManifest( appInstalledPath );
            if ( appExecutables is null || appExecutables.Count == 0 ) {
                return;
            }

            // The logo is loaded only when icons were requested and the logo file exists;
            // otherwise the icon slot is null.
            var logoSource = includeAppsIcon && fileSystemUtilities.FileExists( package.Logo.LocalPath ) ? LoadImage( package.Logo.LocalPath ) : null;
            apps[ packageFullName ] = ( appName, appExecutables, logoSource );
        }

        void ProcessDesktopApp( ShellObject app, string appName, Dictionary<string, (string appDisplayName, HashSet<string> appExecutables, object appIcon)> apps, bool includeAppsIcon ) {
            var appAUMID = app.Properties.GetProperty( "System.AppUserModel.ID" ).ValueAsObject?.ToString();
            if ( String.IsNullOrEmpty( appAUMID ) ) {
                return;
            }

            // True only when the shortcut has no arguments. The block below also needs no stored
            // key to be a strict prefix of this AUMID; FirstOrDefault yields a pair with a null
            // Key when none is.
            var isParsingNameAUMIDAndExecutablePath = String.IsNullOrEmpty( app.Properties.GetProperty( "System.Link.Arguments" ).ValueAsObject?.ToString() );

            // We want to exclude apps (shortcuts) that contain a link that is included in the parsing name of another app.
            // This is so we can ignore uninstaller shortcuts.
            // ie. Exclude "CBS_Connect_Client_is1" if we already have "..\unins000.exe"
            if ( isParsingNameAUMIDAndExecutablePath && apps.FirstOrDefault( kvp => appAUMID.StartsWith( kvp.Key ) && appAUMID != kvp.Key ).Key is null) {
                // Remove sub link
                var subMatches = apps.Where( kvp => kvp.Key.StartsWith( appAUMID ) && kvp.Key != appAUMID ).ToList();
                foreach ( var subMatch in subMatches ) {
                    apps.Remove( subMatch.Key );
                }

                var appInstalledPath = app.Properties.GetProperty( "System.Link.TargetParsingPath" ).ValueAsObject?.ToString();

                // Remove VelneLor app
                if ( fileSystemUtilities.GetDirectoryName( appInstalledPath ) == fileSystemUtilities.GetDirectoryName( thisAppDirectory ) ) {
                    // The target's directory equals the directory part of this application's
                    // ApplicationPath, so the entry is dropped.
                    return;
                }

                // The null-or-empty test comes before IsSystemFolder and EndsWith so neither runs
                // on a null path. Only an existing .exe outside the Windows folder whose AUMID
                // isn't yet a key is added.
                if ( isParsingNameAUMIDAndExecutablePath && !String.IsNullOrEmpty( appInstalledPath ) && !IsSystemFolder( appInstalledPath ) && appInstalledPath.EndsWith( ".exe", StringComparison.OrdinalIgnoreCase ) && fileSystemUtilities.FileExists( appInstalledPath ) && !apps.ContainsKey( appAUMID ) ) {
                    var logoSource = includeAppsIcon ? LoadIcon( app ) : null;
                    apps[ appAUMID ] = ( appName, new HashSet<string> { appInstalledPath }, logoSource );
                }
            }
        }

        // The WPF images are made apart, so that a scan without icons runs where WPF is missing.
        object LoadImage( string path ) => imageUtilities.LoadImage( path, 32, 32 );

        /// <summary>
        /// Converts the shell's small icon handle to a WPF BitmapSource scaled to 32x32;
        /// Int32Rect.Empty takes the whole icon.
        /// </summary>
        object LoadIcon( ShellObject app ) => Imaging.CreateBitmapSourceFromHIcon( app.Thumbnail.SmallIcon.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight( 32, 32 ) );

        bool IsSystemFolder(string path )
        {
            // Filter system apps out. We don't want those listed.
            var systemFolderWindows = KnownFolders.Windows.Path;

            // This is a case-insensitive prefix test, e.g. "c:\windows\SystemApps\x" matches a
            // Windows folder of "C:\Windows".
            return path.StartsWith( systemFolderWindows, StringComparison.OrdinalIgnoreCase );
        }

        HashSet<string> GetExecutablesFromAppManifest( string installLocation ) {
            HashSet<string> executableValues = new HashSet<string>();
            try {
                installLocation = installLocation.Replace( @"""", "" );
                var appxManifestPath = fileSystemUtilities.Combine( installLocation, "AppxManifest.xml" );

                // No manifest yields an empty set, which makes ProcessUWPApp skip the package.
                if ( !fileSystemUtilities.FileExists( appxManifestPath ) ) {
                    return executableValues;
                }

                // The three sources below are merged into one set, so a path listed more than once
                // appears once.
                var appxManifest = XElement.Load( appxManifestPath );

                // Get all main path source code: <Application Executable="foo.exe">
                executableValues.UnionWith( GetExecutablePathsFromAttributes( appxManifest, installLocation, "Executable" ) );

                // Get all out-of-process server paths: <OutOfProcessServer><Path>foo.exe</Path></OutOfProcessServer>
                executableValues.UnionWith( GetExecutablePathsFromElements( appxManifest, installLocation, @"{http://schemas.microsoft.com/appx/manifest/foundation/windows10}Path", "OutOfProcessServer" ) );

                // Get all uap5 out-of-process server paths: <uap5:OutOfProcessServer><uap5:Path>foo.exe</uap5:Path></uap5:OutOfProcessServer>
                executableValues.UnionWith( GetExecutablePathsFromElements( appxManifest, installLocation, @"{http://schemas.microsoft.com/appx/manifest/uap/windows10/5}Path", "OutOfProcessServer" ) );
            } catch (Exception ex) {
                // The set returned after an error holds whatever the earlier unions added,
                // possibly nothing.
                logger?.Log( AlertLevels.Error, $"Skipping package due to error while processing AppManifest.xml in {installLocation}: {ex}" );
            }

            return executableValues;
        }

        /// <summary>
        /// Scans every descendant element for an unqualified attribute of this name and keeps
        /// values ending in .exe. Each value is resolved against the install folder:
        /// Executable="bin\foo.exe" becomes &lt;installLocation&gt;\bin\foo.exe, kept only if that
        /// file exists.
        /// </summary>
        IEnumerable<string> GetExecutablePathsFromAttributes(XElement appxManifest, string installLocation, string attributeName ) {
            return appxManifest.Descendants()
                               .Attributes( attributeName )
                               .Select( attr => attr.Value )
                               .Where( value => value.EndsWith( ".exe", StringComparison.OrdinalIgnoreCase ) )
                               .Select( value => fileSystemUtilities.Combine( installLocation, value ) )
                               .Where( path => fileSystemUtilities.FileExists( path ) )
                               .ToHashSet();
        }

        /// <summary>
        /// elementName is in {namespace}local form and converts to an XName. The parent is matched
        /// by local name only, so parents in any namespace qualify. Descendants excludes the root,
        /// so Parent is never null here.
        /// </summary>
        IEnumerable<string> GetExecutablePathsFromElements(XElement appxManifest, string installLocation, string elementName, string parentName ) {
            return appxManifest.Descendants( elementName )
                               .Where( e => e.Parent.Name.LocalName == parentName )
                               .Select( e => e.Value )
                               .Where( value => value.EndsWith( ".exe", StringComparison.OrdinalIgnoreCase ) )
                               .Select( value => fileSystemUtilities.Combine( installLocation, value ))
                               .Where( path => fileSystemUtilities.FileExists( path ))
                               .ToHashSet();
        }
    }
}
