using System;

namespace WelleRo.Windows.Enums
{
    /// <summary>
    /// The product suites available on the system.
    /// </summary>
    [Flags]
    public enum SuiteMask : ushort
    {
        /// <summary>
        /// Microsoft Small Business Server was once installed on the system, but may have been upgraded to another version of Windows.
        /// </summary>
        VER_SUITE_BACKOFFICE = 0x00000004,
        /// <summary>
        /// Windows Server 2003, Web Edition is installed.
        /// </summary>
        VER_SUITE_BLADE = 0x00000400,
        /// <summary>
        /// Windows Server 2003, Compute Cluster Edition is installed.
        /// </summary>
        VER_SUITE_COMPUTE_SERVER = 0x00004000,
        /// <summary>
        /// Windows Server 2003, Datacenter Edition or Windows 2000 Datacenter Server is installed.
        /// </summary>
        VER_SUITE_DATACENTER = 0x00000080,
        /// <summary>
        /// Windows Server 2003, Enterprise Edition , Windows 2000 Advanced Server, or Windows NT Server 4.0 Enterprise Edition is installed.
        /// </summary>
        VER_SUITE_ENTERPRISE = 0x00000002,
        /// <summary>
        /// Windows XP Embedded is installed.
        /// </summary>
        VER_SUITE_EMBEDDEDNT = 0x00000040,
        /// <summary>
        /// Windows Vista Home Premium, Windows Vista Home Basic, or Windows XP Home Edition is installed.
        /// </summary>
        VER_SUITE_PERSONAL = 0x00000200,
        /// <summary>
        /// Remote Desktop is supported, but only one interactive session is supported. This value is set unless the system is running in application server mode.
        /// </summary>
        VER_SUITE_SINGLEUSERTS = 0x00000100,
        /// <summary>
        /// Microsoft Small Business Server is installed with the restrictive client license in force.
        /// </summary>
        VER_SUITE_SMALLBUSINESS = 0x00000001,
        /// <summary>
        /// Microsoft Small Business Server is installed.
        /// </summary>
        VER_SUITE_SMALLBUSINESS_RESTRICTED = 0x00000020,
        /// <summary>
        /// Windows Server 2003, Storage Server is installed.
        /// </summary>
        VER_SUITE_STORAGE_SERVER = 0x00002000,
        /// <summary>
        /// Terminal Services is installed.
        /// </summary>
        VER_SUITE_TERMINAL = 0x00000010,
        /// <summary>
        /// Windows Home Server is installed.
        /// </summary>
        VER_SUITE_WH_SERVER = 0x00008000,
    }
}
