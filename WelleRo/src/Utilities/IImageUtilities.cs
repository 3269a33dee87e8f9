using System.Windows.Media;

namespace WelleRo.Utilities
{
    /// <summary>
    /// Image loading, behind an interface so callers can be given others.
    /// </summary>
    public interface IImageUtilities
    {
        /// <summary>
        /// Loads the image file at path, decoded at the given size.
        /// </summary>
        ImageSource LoadImage(string path, int width, int height);
    }
}
