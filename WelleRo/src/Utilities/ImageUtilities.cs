using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelleRo.Utilities
{
    /// <summary>
    /// Loads images as WPF bitmaps, read at once and frozen so that any thread can use them.
    /// </summary>
    public class ImageUtilities : IImageUtilities
    {
        public ImageSource LoadImage(string path, int width, int height)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path);
            image.DecodePixelWidth = width;
            image.DecodePixelHeight = height;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
    }
}
