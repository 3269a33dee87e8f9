using System;
using System.Collections.Generic;

namespace WelleRo.TeltaLix.Tumbler
{
    /// <summary>
    /// Maintains a container of all the tumblers currently supported by the application.
    /// </summary>
    public class TumblerContainer : Dictionary<string, ITumbler>, ITumblerContainer
    {
        /// <summary>
        /// Obtains the tumbler that is responsible for handling the specified url and tumbles it if one exists.
        /// </summary>
        /// <param name="url">The url to locate the tumbler for and tumble.</param>
        /// <exception cref="TumblerException">Thrown if no tumbler is found for the url.</exception>
        public void Tumble(string url)
        {
            // Unlike BuildTumbledUri, this lets the lookup exception reach the caller.
            LocateTumbler(url).Tumble();
        }

        /// <summary>
        /// Obtains the tumbler that is responsible for handling the specified Uri and tumbles it if one exists.
        /// </summary>
        /// <param name="uri">The Uri to locate the tumbler for and tumble.</param>
        /// <exception cref="TumblerException">Thrown if no tumbler is found for the url.</exception>
        public void Tumble(Uri uri)
        {
            LocateTumbler(uri).Tumble();
        }

        /// <summary>
        /// Locates the tumbler responsible for tumbling the specified url and returns it with the url safely tumbled.
        /// </summary>
        /// <param name="url">The url to tumble</param>
        /// <returns>The url after it has been tumbled, or in error scenarios, the url as specified.</returns>
        public Uri BuildTumbledUri(string url)
        {
            try
            {
                // A malformed or null url makes new Uri throw a UriFormatException or
                // ArgumentNullException, which this catch does not handle.
                return LocateTumbler(url).BuildTumbledUri(url);
            }
            catch (TumblerException)
            {
                // When the lookup fails with a TumblerException, the caller gets the url unchanged
                // rather than an error.
                return new Uri(url);
            }
        }

        /// <summary>
        /// Locates the tumbler responsible for tumbling the specified url and returns it with the url safely tumbled.
        /// </summary>
        /// <param name="uri">The url to tumble</param>
        /// <returns>The url after it has been tumbled, or in error scenarios, the url as specified.</returns>
        public Uri BuildTumbledUri(Uri uri)
        {
            try
            {
                return LocateTumbler(uri).BuildTumbledUri(uri);
            }
            catch (TumblerException)
            {
                return uri;
            }
        }

        /// <summary>
        /// Locates a tumbler that is capable of safely tumbling the requested url.
        /// </summary>
        /// <param name="url">The url to locate the tumbler for and tumble.</param>
        /// <returns>The Tumbler that is capable of handling the url.</returns>
        /// <exception cref="TumblerException">Thrown if no tumbler is found for the url.</exception>
        public ITumbler LocateTumbler(string url)
        {
            return LocateTumbler(new Uri(url));
        }

        /// <summary>
        /// Locates a tumbler that is capable of safely tumbling the requested url.
        /// </summary>
        /// <param name="uri">The url to locate the tumbler for and tumble.</param>
        /// <returns>The Tumbler that is capable of handling the url.</returns>
        /// <exception cref="TumblerException">Thrown if no tumbler is found for the Uri.</exception>
        public ITumbler LocateTumbler(Uri uri)
        {
            // The first tumbler whose IsUrlManaged accepts the Uri wins. Dictionary enumeration
            // order is not defined, so if two tumblers claim the same Uri, either one may be
            // chosen.
            foreach (KeyValuePair<string, ITumbler> pair in this)
            {
                if (pair.Value.IsUrlManaged(uri))
                    return pair.Value;
            }

            // An empty container always ends here for any Uri.
            throw new TumblerContainerException(string.Format("Unable to locate tumbler that supports the requested URL: {0}", uri));
        }

        /// <summary>
        /// Sets every tumbler held by the <see cref="ITumblerContainer" /> to pause tumbling.
        /// </summary>
        public void PauseTumblers()
        {
            // This changes only the tumblers held now. A tumbler added later keeps its own paused
            // setting.
            foreach (KeyValuePair<string, ITumbler> pair in this)
            {
                pair.Value.TumblingPaused = true;
            }
        }

        /// <summary>
        /// Sets every tumbler held by the <see cref="ITumblerContainer"/> to resume tumbling.
        /// </summary>
        public void ResumeTumblers()
        {
            foreach (KeyValuePair<string, ITumbler> pair in this)
            {
                pair.Value.TumblingPaused = false;
            }
        }
    }
}
