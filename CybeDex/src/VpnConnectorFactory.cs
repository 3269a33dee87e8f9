using CybeDex.Enums;
using CybeDex.Interfaces;
using System;

namespace CybeDex
{
	/// <summary>
	/// Maps each tunnel protocol to a new connector instance on every call; nothing is cached.
	/// </summary>
	public class VpnConnectorFactory: IVpnConnectorFactory
	{
		/// <summary>
		/// Gets a VPN connector for the given protocol.
		/// </summary>
		/// <param name="protocol">The protocol.</param>
		/// <returns>The connector for the protocol.</returns>
		/// <exception cref="NotSupportedException">If the protocol is not supported.</exception>
		public IVpnConnector GetVPNConnector(Protocol protocol, bool VPN_TEST = false)
		{
			switch (protocol)
			{
				case Protocol.IKEv2:
				{
					return new RasVPNConnector(protocol);
				}
				case Protocol.OpenVPN256:
				{
					return new OpenVPNConnector(protocol);
				}
				// All three Chameleon variants share one connector, which receives the exact
				// protocol value.
				case Protocol.Chameleon:
				case Protocol.Chameleon2:
				case Protocol.Chameleon3:
				{
					return new OpenVPNConnector(protocol);
				}
				case Protocol.WireGuard:
				{
					// Only the WireGuard connector receives the test flag; other protocols ignore
					// it.
					return new WireGuardVPNConnector(protocol, VPN_TEST);
				}
				// Unset and any protocol without a case here throw rather than return null.
				default:
				{
					throw new NotSupportedException(String.Format("Protocol {0} is not supported", protocol));
				}
			}
		}
	}
}
