/*
 * Contract for managing OpenVPN's TAP network adapter: check for it, install it, enable it,
 * disable it and delete it, mostly as cancellable async tasks. Reading its status and listing the
 * TAP interfaces are synchronous.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace CybeDex
{
	public interface IOpenVPNInterfaceManager
	{
		Task<bool> CheckForTapInterface(CancellationToken cancelToken);
		Task DeleteTap();
		Task InstallTapIfNotPresent(CancellationToken cancelToken, bool canLaunchUI = false);
		Task<bool> RunDevconInstallForTap(CancellationToken cancelToken, TimeSpan? duration);
		Task EnableTapInterface(CancellationToken cancelToken);
		Task EnableTapInterfaceIfDisabled(CancellationToken cancelToken);
		OperationalStatus? GetTapDeviceStatus();
		Task DisableTapInterface(CancellationToken cancelToken);
		Task DisableTapInterfaceIfEnabled(CancellationToken cancelToken);
		IEnumerable<NetworkInterface> GetAllTapNetworkInterfaces();
	}
}
