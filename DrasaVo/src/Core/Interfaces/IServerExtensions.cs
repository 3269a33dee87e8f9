/*
 * Adapts an IServer into a VpnServerInfo by copying its fields across. A null server throws
 * ArgumentNullException rather than producing an empty record.
 */
using CybeDex.Structs;
using System;


namespace DrasaVo.Core.Interfaces
{
    /// <summary>
    /// Extension methods of <see cref="IServer"/>
    /// </summary>
    public static class IServerExtensions
    {
        /// <summary>
        /// Method converts <see cref="IServer"/> to <see cref="VpnServerInfo"/>
        /// </summary>
        public static VpnServerInfo ToServerInfo(this IServer server)
        {
            if (server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }

            // The arguments are positional, so their order must match the VpnServerInfo
            // constructor. The seventh argument is always passed as null.
            return new VpnServerInfo(server.CountryCode, 
                                     server.FlagURI, 
                                     server.Fqdn, 
                                     server.FriendlyName, 
                                     server.Region,
                                     server.SupportedProtocols, 
                                     null, 
                                     server.Status);
            
        }
    }
}
