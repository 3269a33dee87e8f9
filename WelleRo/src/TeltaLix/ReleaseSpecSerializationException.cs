/*
 * Exception type for release spec serialization failures, passing a message and optional cause to
 * Exception.
 */
using System;

namespace WelleRo.TeltaLix
{
    public class ReleaseSpecSerializationException : Exception
    {
        public ReleaseSpecSerializationException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying failure as InnerException, so its stack trace survives wrapping.
        /// </summary>
        public ReleaseSpecSerializationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
