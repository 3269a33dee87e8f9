using System;
using System.Collections.Generic;

namespace WelleRo.TeltaLix.Tumbler
{
    /// <summary>
    /// A container of tumblers, keyed by name, that routes urls to the tumbler responsible for them.
    /// </summary>
    public interface ITumblerContainer : IDictionary<string, ITumbler>
    {
        /// <summary>
        /// Obtains the tumbler that is responsible for handling the specified url and tumbles it.
        /// </summary>
        /// <param name="url">The url to locate the tumbler for and tumble.</param>
        void Tumble(string url);

        /// <summary>
        /// Obtains the tumbler that is responsible for handling the specified Uri and tumbles it.
        /// </summary>
        /// <param name="uri">The Uri to locate the tumbler for and tumble.</param>
        void Tumble(Uri uri);

        /// <summary>
        /// Returns the specified url tumbled by the tumbler responsible for it.
        /// </summary>
        /// <param name="url">The url to tumble</param>
        /// <returns>The tumbled url.</returns>
        Uri BuildTumbledUri(string url);

        /// <summary>
        /// Returns the specified Uri tumbled by the tumbler responsible for it.
        /// </summary>
        /// <param name="uri">The Uri to tumble</param>
        /// <returns>The tumbled Uri.</returns>
        Uri BuildTumbledUri(Uri uri);

        /// <summary>
        /// Locates a tumbler that is capable of safely tumbling the requested url.
        /// </summary>
        /// <param name="url">The url to locate the tumbler for.</param>
        /// <returns>The Tumbler that is capable of handling the url.</returns>
        ITumbler LocateTumbler(string url);

        /// <summary>
        /// Locates a tumbler that is capable of safely tumbling the requested Uri.
        /// </summary>
        /// <param name="uri">The Uri to locate the tumbler for.</param>
        /// <returns>The Tumbler that is capable of handling the Uri.</returns>
        ITumbler LocateTumbler(Uri uri);

        /// <summary>
        /// Pauses tumbling on every tumbler held by the container.
        /// </summary>
        void PauseTumblers();

        /// <summary>
        /// Resumes tumbling on every tumbler held by the container.
        /// </summary>
        void ResumeTumblers();
    }
}
