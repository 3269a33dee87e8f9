namespace JaltaVan.Messaging
{
    public static class IpcSourceExtensions
    {
        /// <summary>
        /// Invverts a given instance such that it is the opposite instance
        /// </summary>
        public static IpcSource Invert(this IpcSource source)
        {
            // Only Local and Remote swap with each other; Unknown and any other value map to
            // Unknown.
            switch (source)
            {
                case IpcSource.Local:
                    return IpcSource.Remote;
                case IpcSource.Remote:
                    return IpcSource.Local;
                default:
                    return IpcSource.Unknown;
            }
        }
    }
}
