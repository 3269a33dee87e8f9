/*
 * Registers per-application bypass filters through a base layer manager under the "PerApp" feature
 * name, supplying its fixed identity GUIDs and a shared lock through overrides. AddFilters reads
 * the saved application list and the initial per-app state from the service properties, finds one
 * local address via FindNetworkInterfaceIp, and adds a bypass filter for each existing executable
 * of each qualifying app. Any exception during that pass is logged and the manager is disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CybeDex.Enums;
using CybeDex.Classes;
using System.Net;
using WelleRo.Utilities;
using QuaveVia.Interfaces;
using Catel.IoC;
using CybeDex.RouteManagement;

namespace QuaveVia.Classes
{
    public class PerAppManager : WfpLayerManager, IPerAppManager
    {
		#region Private members
		/// <summary>
		/// Static, so every instance hands the same lock to the base class through LockObject.
		/// </summary>
		private static readonly object _lockObject = new object();
		private static readonly Guid PerAppManagerGuid = new Guid("E1478A2A-6E31-458A-AF16-6EE6AAFBBDCA");
		private static readonly Guid PerAppProviderGuid = new Guid("704CB36C-6CEF-4862-A48B-815E552A18BE");
		private static readonly Guid PerAppSubLayerGuid = new Guid("E5945992-34FE-4455-955E-5C85D5336D24");
		private IServicePropertiesManager ServicePropertiesManager = ServiceLocator.Default.ResolveType<IServicePropertiesManager>();
		private IFileUtilities FileUtilities = ServiceLocator.Default.ResolveType<IFileUtilities>();
		private IRouteHelper RouteHelper = ServiceLocator.Default.ResolveType<IRouteHelper>();
		#endregion

		#region Protected members
		protected override string FeatureName { get { return "PerApp"; } }
		protected override Guid ManagerGuid { get { return PerAppManagerGuid; } }
		protected override Guid ProviderGuid { get { return PerAppProviderGuid; } }
		protected override Guid SublayerGuid { get { return PerAppSubLayerGuid; } }
		protected override object LockObject { get { return _lockObject; } }
		#endregion

		#region Protected Methods
		protected override void AddFilters()
		{
			try
			{
				// Both casts run before any filter is added; a missing or wrongly typed property
				// throws here, so nothing is registered and the catch disables the manager.
				PerAppBehavior initialState = (PerAppBehavior)ServicePropertiesManager.GetProperty("PerAppInitialState");
				List<ApplicationItem> appsList = (List<ApplicationItem>)ServicePropertiesManager.GetProperty("ApplicationList");

				if (appsList != null && appsList.Count > 0)
				{
                    // Computed once before the loop, so every filter in this pass uses the same
                    // address, which is IPAddress.None when no default route or matching adapter
                    // is found.
                    var WirelessNetworkInterfaceIp = FindNetworkInterfaceIp();

                    foreach (ApplicationItem app in appsList)
					{
                        PerAppBehavior connectionBehavior = app.ConnectionBehavior;

						// An app qualifies when its own behavior is Bypass, or when it is Default
						// and the initial state is Bypass; a Default app with any other initial
						// state gets no filters.
						if (connectionBehavior == PerAppBehavior.Bypass || (connectionBehavior == PerAppBehavior.Default && initialState == PerAppBehavior.Bypass))
						{
							Logger.Log(Log.AlertLevels.Information, string.Format("PerAppManager::EnableBypassFilters: Registering {0} filters for {1}", app.ApplicationExecutablePathList.Count, app.ApplicationName));
                            foreach (string exeFilePath in app.ApplicationExecutablePathList)
                            {
                                Logger.Log(Log.AlertLevels.Debug, "PerAppManager::EnableBypassFilters: Executable - " + exeFilePath);

                                // Paths that no longer exist are logged and skipped, so one stale
                                // path does not stop the remaining executables or apps.
                                if (FileUtilities.FileExists(exeFilePath))
                                {
                                    FilterManager.AddBypassFilter(15, exeFilePath, app.ApplicationName, WirelessNetworkInterfaceIp);
                                }
                                else
                                {
                                    Logger.Log(Log.AlertLevels.Debug, "PerAppManager::EnableBypassFilters: Executable does not exist. Skipping it. Path: " + exeFilePath);
                                }
                            }
                            Logger.Log(Log.AlertLevels.Debug, "PerAppManager::EnableBypassFilters: Successfuly registered filters for application. Application Name:" + app.ApplicationName);
                        }
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Log.AlertLevels.Error, string.Format("PerAppManager::AddFilters: Failed to add bypass filters. {0}", ex));
				// Reached from any failure inside the loop as well, so filters added before the
				// failure are followed by a Disable call.
				Disable();
			}
		}

		protected override void Cleanup()
		{
		}

		protected override bool CheckEnablePossible()
		{
			return true;
		}

		protected override void OnManagerInitializationFailed()
		{
			//If all else fails, there's probably nothing we can do about it.
		}

		protected override void OnEnableCalledWhileAlreadyActive()
		{
			//No customized action needed
		}
		#endregion

		#region Public Members
		public void Enable()
		{
			base.Enable();
		}

		public void Disable()
		{
			base.Disable();
		}
		#endregion

		#region Private methods
		private IPAddress FindNetworkInterfaceIp()
		{
			var WirelessNetworkInterfaceIp = IPAddress.None;

			var DefaultIpAddresses = new List<MIB_IPFORWARDROW>();

			// Find the all default route IpAddresses
			var routeTable = RouteHelper.GetRouteTable();
			for (int i = 0; i < routeTable.Length; i++)
			{
				if (routeTable[i].dwForwardDest == 0u && routeTable[i].dwForwardMask == 0)
				{
					var network = routeTable[i];
					DefaultIpAddresses.Add(network);
				}
			}

			// Look up the IpAddress of the interface(s), if we found any
			if (DefaultIpAddresses.Count > 0)
			{
				var DefaultInterfaces = new List<MIB_IPINTERFACE_ROW>();

				foreach (MIB_IPFORWARDROW row in DefaultIpAddresses)
				{
					DefaultInterfaces.Add(RouteHelper.GetInterfaceByIndex(row.dwForwardIfIndex));
				}

				// Locate the interface with the lowest interface metric
				if (DefaultInterfaces.Count > 0)
				{
					// Starts from the first interface and moves only on a strictly lower metric,
					// so ties keep the earlier one; metrics [25, 10, 10] pick index 1.
					var correctDefaultInterfaceIndex = 0;
					for (var i = 1; i < DefaultInterfaces.Count; i++)
					{
						if (DefaultInterfaces[correctDefaultInterfaceIndex].Metric > DefaultInterfaces[i].Metric)
						{
							correctDefaultInterfaceIndex = i;
						}
					}

					var correctDefaultInterface = DefaultInterfaces[correctDefaultInterfaceIndex];

					// The interface row only gives an index, so the adapter list supplies the
					// address; if no adapter has that index the result stays IPAddress.None.
					var systemNetworkInterface = RouteHelper.GetCurrentAdapters().FirstOrDefault(x => x.Index == correctDefaultInterface.InterfaceIndex);
					if (systemNetworkInterface != default(ManagedAdapterInfo))
					{
						WirelessNetworkInterfaceIp = systemNetworkInterface.IPAddress;
						Logger.Log(Log.AlertLevels.Information, string.Format("PerAppManager::FindNetworkInterfaceIp: IP address of network interface found: {0}", WirelessNetworkInterfaceIp));
					}
				}
			}
			else
			{
				Logger.Log(Log.AlertLevels.Error, "PerAppManager::FindNetworkInterfaceIp: No default routes found.");
			}
			return WirelessNetworkInterfaceIp;
		}
		#endregion
	}
}
