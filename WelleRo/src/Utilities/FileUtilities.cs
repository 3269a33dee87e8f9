namespace WelleRo.Utilities
{
    using System.IO;

    /// <summary>
    /// File system operations through System.IO.
    /// </summary>
    public class FileUtilities : IFileUtilities
    {
        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(path);
        }

        public string Combine(params string[] paths)
        {
            return Path.Combine(paths);
        }

        /// <summary>
        /// The flags are images of the UI, named by the lower-case country code.
        /// </summary>
        public string GetCountryFlagPath(string countryCode)
        {
            return $"pack://application:,,,/Assets/Images/Flags/{countryCode?.ToLowerInvariant()}.png";
        }
    }
}
