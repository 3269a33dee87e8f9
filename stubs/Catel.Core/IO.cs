// Stand-in for Catel.Core (not served by any registry): the path helper the project calls.

namespace Catel.IO
{
    public static class Path
    {
        public static string Combine(string path1, string path2)
        {
            return System.IO.Path.Combine(path1, path2);
        }
    }
}
