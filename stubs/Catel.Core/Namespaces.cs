// Stand-in for Catel.Core (not served by any registry): namespaces the project imports without
// using anything from them. A namespace exists for an importing file only while it holds a type.

namespace Catel
{
    internal static class NamespaceMarker
    {
    }
}

namespace Catel.ExceptionHandling
{
    internal static class NamespaceMarker
    {
    }
}

namespace Catel.Windows
{
    internal static class NamespaceMarker
    {
    }
}

namespace Catel.Logging
{
    /// <summary>
    /// Named by the project only as the target of a using alias.
    /// </summary>
    public interface ILogManager
    {
    }
}
