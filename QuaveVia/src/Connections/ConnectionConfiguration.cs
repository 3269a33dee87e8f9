/*
 * Bundles a server, protocol, credentials, two alternate DNS addresses and a nullable port flag
 * into a struct with public fields, copied on each assignment.
 */
using CybeDex;
using CybeDex.Enums;
using CybeDex.Interfaces;
using System.Net;

namespace QuaveVia.Connections
{
    public struct ConnectionConfiguration
    {
        public bool? AutomaticPortSelectionEnabled;
        public NetworkCredential Credentials;
        public IPAddress PrimaryAlternateDns;
        public Protocol Protocol;
        public IPAddress SecondaryAlternateDns;
        public IVpnServer VpnServer;
    }
}
