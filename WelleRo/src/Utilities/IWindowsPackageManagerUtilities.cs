namespace WelleRo.Utilities
{
    using System.Collections.Generic;

    /// <summary>
    /// Lists the Windows app packages installed on the machine.
    /// </summary>
    public interface IWindowsPackageManagerUtilities
    {
        IEnumerable<IWindowsPackage> FindPackages();
    }
}
