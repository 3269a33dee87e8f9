// Stand-in for Catel.Core (not served by any registry): the assembly extension the project calls.

using System.Reflection;

namespace Catel.Reflection
{
    public static class AssemblyExtensions
    {
        /// <summary>
        /// The folder the assembly was loaded from.
        /// </summary>
        public static string GetDirectory(this Assembly assembly)
        {
            return System.IO.Path.GetDirectoryName(assembly.Location);
        }
    }
}
