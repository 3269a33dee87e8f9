// Stand-in for the WinRT package-manager types (not served for net48): a folder by its path.

namespace Windows.Storage
{
    public class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
