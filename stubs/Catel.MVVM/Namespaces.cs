// Stand-in for Catel.MVVM (not served by any registry): namespaces the UI imports without using
// anything from them. A namespace exists for an importing file only while it holds a type.

namespace Catel.MVVM.Views
{
    internal static class NamespaceMarker
    {
    }
}

namespace Catel.MVVM.Base
{
    internal static class NamespaceMarker
    {
    }
}
