/*
 * Describes how the running application identifies itself and where it lives. It covers version,
 * build and release-mode data, product and assembly names, and install and data folder paths. It
 * also supplies user-agent strings, one of which is built from a username, a SecureString password
 * and an optional application name.
 */
using WelleRo.TeltaLix.Enums;
using System.Security;

namespace WelleRo.TeltaLix
{
    /// <summary>
    /// Abstract application information class
    /// </summary>
    public interface IInformation
    {
        #region Properties

        Version3 ApplicationVersion { get; }

        string ApplicationBuildNumber { get; }

        string ApplicationVersionWithReleaseMode { get; }

        string AssemblyName { get; }

        string ApplicationPath { get; }

        string ProductName { get; }

        string CommonApplicationDataFolder { get; }

        string LocalApplicationDataFolder { get; }
        
        string ApplicationDataFolder { get; }
        string GFUserAgent(string username, SecureString password, string applicationName = null);

        ReleaseMode CurrentReleaseMode { get; }

        string ApplicationUserAgent { get; }

        #endregion
    }
}
