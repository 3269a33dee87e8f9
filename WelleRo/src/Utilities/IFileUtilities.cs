namespace WelleRo.Utilities
{
    /// <summary>
    /// File system operations, behind an interface so callers can be given others.
    /// </summary>
    public interface IFileUtilities
    {
        bool FileExists(string path);

        string GetDirectoryName(string path);

        string Combine(params string[] paths);

        /// <summary>
        /// The image source of the flag of a country, by its two-letter code.
        /// </summary>
        string GetCountryFlagPath(string countryCode);
    }
}
