using System;

namespace WelleRo.TeltaLix.Tumbler
{
    /// <summary>
    /// A tumbler is responsible for ensuring that a specific url of a
    /// well-defined format will pass the application's requirements for handling
    /// it safely.
    /// 
    /// When tumbling a URL, be aware that tumbling is not thread safe.
    /// </summary>
    public interface ITumbler
    {
        /// <summary>
        /// Returns the Tumbled URL in it's string format.
        /// </summary>
        string TumbledUrl { get; }

        /// <summary>
        /// Returns the Last Tumbled URL prior to the current one.
        /// </summary>
        string LastTumbledUrl { get; }

        /// <summary>
        /// Indicates whether or not the tumblers should be paused or not.
        /// </summary>
        bool TumblingPaused { set; }

        /// <summary>
        /// Safely creates the tumbled url and stores it internally in the TumbledUrl property.
        /// </summary>
        void Tumble();

        /// <summary>
        /// Returns the specified url Tumbled safely based on the Tumbler without updating the Tumblers safe url.
        /// </summary>
        Uri BuildTumbledUri(string url);

        /// <summary>
        /// Returns the specified url Tumbled safely based on the Tumbler without updating the Tumblers safe url.
        /// </summary>
        Uri BuildTumbledUri(Uri uri);

        /// <summary>
        /// Validates that the url provided is one that can be safely handled by this tumbler.
        /// </summary>
        bool IsUrlManaged(string url);

        /// <summary>
        /// Validates that the Uri provided is one that can be safely handled by this tumbler.
        /// </summary>
        bool IsUrlManaged(Uri uri);
    }
}
