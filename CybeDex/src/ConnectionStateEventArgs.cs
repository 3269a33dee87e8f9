/*
 * Carries a snapshot of a VPN connection's status, sub-status, server, protocol, start time,
 * public address, message and analytics cause as event data for a data-contract serializer; the
 * constructor fills a disconnected baseline so receivers see defined values before any field is
 * set.
 */
using System;
using System.Net;
using System.Runtime.Serialization;

using WelleRo.TeltaLix.Enums;

using CybeDex.Enums;
using CybeDex.Interfaces;

namespace CybeDex
{
    [DataContract]
    [KnownType(typeof (ConnectionStatus))]
    [KnownType(typeof (ConnectionSubState))]
    [KnownType(typeof (IPAddress))]
    [KnownType(typeof (VPNServer))]
    [KnownType(typeof (DateTime))]
    [KnownType(typeof (Protocol))]
    [KnownType(typeof (string))]
    public class ConnectionStateEventArgs : EventArgs
    {
        public ConnectionStateEventArgs()
        {
            this.ConnectionState = ConnectionStatus.Disconnected;
            this.ConnectionSubState = ConnectionSubState.Disconnected;
            this.Server = null;
            this.Protocol = Protocol.Unset;
            this.ConnectionStart = DateTime.MinValue;
            this.PublicIP = IPAddress.Any;
        }
        
        [DataMember]
        public ConnectionStatus ConnectionState { get; set; }

        [DataMember]
        public ConnectionSubState ConnectionSubState { get; set; }

        [DataMember]
        public IVPNServer Server { get; set; }

        [DataMember]
        public Protocol Protocol { get; set; }

        [DataMember]
        public DateTime ConnectionStart { get; set; }

        [DataMember]
        public IPAddress PublicIP { get; set; }

        [DataMember]
        public string StatusMessage { get; set; }

        [DataMember]
        public VelneLorAnalyticsCauses? Cause { get; set; }
    }
}
