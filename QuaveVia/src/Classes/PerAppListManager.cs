using System;
using System.Collections.Generic;
using System.Linq;
using Catel.IoC;
using WelleRo.Utilities;
using CybeDex.ConnectionPerApp;
using CybeDex.Classes;
using CybeDex.Enums;
using Log;
using QuaveVia.Interfaces;

namespace QuaveVia.Classes
{
	public class PerAppListManager : IPerAppListManager
	{
		#region Public Properties and Events
		/// <summary>
		/// Both events are raised synchronously on the caller's thread.
		/// </summary>
		public event EventHandler<UpdateAppsListFromFileSystemCompletedEventArgs> UpdateAppsListFromFileSystemCompleted;
		public event EventHandler<UpdateAppsListFromFileSystemErrorEventArgs> UpdateAppsListFromFileSystemError;
		#endregion

		#region Private Properties and Methods
		private readonly List<string> _exesFoundInInstallDirectory = new List<string>();
		#endregion

		#region Private Methods
		public void UpdateAppsListFromFileSystem()
		{
			var properties = ServiceLocator.Default.ResolveType<IServicePropertiesManager>();

			DateTime now = DateTime.UtcNow;
			DateTime applicationListLastPopulated = (DateTime)properties.GetProperty("ApplicationListLastPopulated");

			// properties is dereferenced on the line above, so this null check never stops a null
			// reference there. A list populated less than 5 minutes ago is republished without
			// rescanning.
			if (now - applicationListLastPopulated < TimeSpan.FromMinutes(5) && properties != null)
			{
				//return non updated application list since last savedTime is less than 5 mins ago
				var nonUpdatedAppList = (List<ApplicationItem>)(SerializableApplicationItemCollection)properties.GetProperty("ApplicationList");
				PublishUpdateAppsListFromFileSystemCompleted(new UpdateAppsListFromFileSystemCompletedEventArgs { UpdatedAppList = nonUpdatedAppList });
				return;
			}

			// Each scanned app gets its name as both ApplicationName and Key, so the private merge
			// below matches on that name.
			var foundApps = WelleRo.Utilities.ObjectExtensions.Resolve<IAppScanner>(this).GetApplications().Select(app => new ApplicationItem
			{
				ApplicationName = app.Key,
				Key = app.Key,
				ApplicationExecutablePathList = app.Value.Item2.ToList()
			});

			CombineFoundListWithSavedList(properties, foundApps.ToList());
		}

		/// <summary>
		/// Matches apps by ApplicationName. A scanned app marked NotInstalled removes its saved
		/// entry, and scanned apps that match no saved entry are appended unless they are
		/// NotInstalled.
		/// </summary>
		public void CombineFoundListWithSavedList(List<ApplicationItem> updatedAppsList)
		{
			var properties = ServiceLocator.Default.ResolveType<IServicePropertiesManager>();
			List<ApplicationItem> savedAppsList = new List<ApplicationItem>();

			//if there is nothing in updated list, then return early without resetting the list in order to remove the apps not installed anymore
			if (updatedAppsList.Count() == 0)
			{
				if (properties != null)
				{
					savedAppsList = (List<ApplicationItem>)properties.GetProperty("ApplicationList");
				}
				return;
			}

			if (properties != null)
			{
				savedAppsList = (List<ApplicationItem>)properties.GetProperty("ApplicationList");

				if (savedAppsList == null || savedAppsList.Count == 0)
				{
					// With nothing saved, the scanned list is stored as it is, NotInstalled
					// entries included.
					properties.SetProperty("ApplicationList", new SerializableApplicationItemCollection(updatedAppsList));
					properties.SetProperty("ApplicationListLastPopulated", DateTime.UtcNow);
				}
				else
				{
					var appsToRemove = new List<ApplicationItem>();
					// updatedAppsList shrinks inside this loop, but it is not the list being
					// enumerated, so the removal is allowed and stops an app from being appended
					// twice.
					foreach (var savedApp in savedAppsList)
					{
						var appFound = false;
						foreach (var updatedApp in updatedAppsList)
						{
							if (updatedApp.ApplicationName == savedApp.ApplicationName)
							{
								appFound = true;
								if (updatedApp.ConnectionBehavior == PerAppBehavior.NotInstalled)
								{
									appsToRemove.Add(savedApp);
									break;
								}
								//let's do a kind of merge in which we update the properties on the savedApp rather than update them on the updatedApp and then replace the savedApp in its collection with the updatedApp
								//this way we keep the settings that the user has made over the apps properties that get scanned from the user's system
								savedApp.ApplicationExecutablePathList = updatedApp.ApplicationExecutablePathList;
								savedApp.ApplicationName = updatedApp.ApplicationName;
								savedApp.ConnectionBehavior = updatedApp.ConnectionBehavior;
								updatedAppsList.Remove(updatedApp);
								break;
							}
						}

						if (!appFound)
						{
							// A saved app missing from the scan keeps only the paths that still
							// exist, and it is dropped once none are left.
							savedApp.ApplicationExecutablePathList.RemoveAll(x => !WelleRo.Utilities.ObjectExtensions.Resolve<IFileUtilities>(this).FileExists(x));
							if (savedApp.ApplicationExecutablePathList.Count == 0)
							{
								appsToRemove.Add(savedApp);
							}
						}
					}
					if (appsToRemove.Count != 0)
					{
						// Removed after the loop, because removing from savedAppsList while
						// enumerating it would throw.
						savedAppsList.RemoveAll(x => appsToRemove.Contains(x));
					}
					savedAppsList.AddRange(updatedAppsList.Where(x => x.ConnectionBehavior != PerAppBehavior.NotInstalled));
					properties.SetProperty("ApplicationList", new SerializableApplicationItemCollection(savedAppsList));
					properties.SetProperty("ApplicationListLastPopulated", DateTime.UtcNow);
				}
				PublishUpdateAppsListFromFileSystemCompleted(new UpdateAppsListFromFileSystemCompletedEventArgs { UpdatedAppList = (List<ApplicationItem>)(SerializableApplicationItemCollection)properties.GetProperty("ApplicationList") });
				return;
			}
			PublishUpdateAppsListFromFileSystemError(new UpdateAppsListFromFileSystemErrorEventArgs());
		}

		/// <summary>
		/// Matches apps by Key. An app the scanner no longer reports is flagged Removed instead of
		/// deleted, and its user choices are kept. User-added apps are checked against the file
		/// system only.
		/// </summary>
		private void CombineFoundListWithSavedList(IServicePropertiesManager properties, List<ApplicationItem> updatedAppsList)
		{
			List<ApplicationItem> savedAppsList = new List<ApplicationItem>();

			if (properties != null)
			{
				savedAppsList = (List<ApplicationItem>)properties.GetProperty("ApplicationList");

				if (savedAppsList == null || savedAppsList.Count == 0)
				{
					properties.SetProperty("ApplicationList", new SerializableApplicationItemCollection(updatedAppsList));
					properties.SetProperty("ApplicationListLastPopulated", DateTime.UtcNow);
				}
				else
				{
					var appsToRemove = new List<ApplicationItem>();
					foreach (var savedApp in savedAppsList)
					{
						if (!savedApp.UserAdded)
						{
							var appFound = false;
							foreach (var updatedApp in updatedAppsList)
							{
								if (updatedApp.Key == savedApp.Key)
								{
									appFound = true;
									//let's do a kind of merge in which we update the properties on the savedApp rather than update them on the updatedApp and then replace the savedApp in its collection with the updatedApp
									//this way we keep the settings that the user has made over the apps properties that get scanned from the user's system
									savedApp.ApplicationExecutablePathList = updatedApp.ApplicationExecutablePathList;
									savedApp.ApplicationName = updatedApp.ApplicationName;
									// Clears the flag so an app that was reinstalled shows up
									// again.
									savedApp.Removed = false;
									// Removing the match here means only new apps remain in
									// updatedAppsList for the AddRange below.
									updatedAppsList.Remove(updatedApp);
									break;
								}
							}

							if (!appFound)
							{
								savedApp.Removed = true;
							}
						}
						else
						{
							savedApp.ApplicationExecutablePathList.RemoveAll(x => !WelleRo.Utilities.ObjectExtensions.Resolve<IFileUtilities>(this).FileExists(x));
							if (savedApp.ApplicationExecutablePathList.Count == 0)
							{
								appsToRemove.Add(savedApp);
							}
						}
					}
					if (appsToRemove.Count != 0)
					{
						savedAppsList.RemoveAll(x => appsToRemove.Contains(x));
					}
					// Unmatched scanned apps are appended without the NotInstalled filter that the
					// public overload applies.
					savedAppsList.AddRange(updatedAppsList);
					properties.SetProperty("ApplicationList", new SerializableApplicationItemCollection(savedAppsList));
					properties.SetProperty("ApplicationListLastPopulated", DateTime.UtcNow);
				}
				PublishUpdateAppsListFromFileSystemCompleted(new UpdateAppsListFromFileSystemCompletedEventArgs { UpdatedAppList = (List<ApplicationItem>)(SerializableApplicationItemCollection)properties.GetProperty("ApplicationList") });
				return;
			}
			PublishUpdateAppsListFromFileSystemError(new UpdateAppsListFromFileSystemErrorEventArgs());
		}

		private void PublishUpdateAppsListFromFileSystemCompleted(UpdateAppsListFromFileSystemCompletedEventArgs args)
		{
			UpdateAppsListFromFileSystemCompleted?.Invoke(this, args);
		}

		private void PublishUpdateAppsListFromFileSystemError(UpdateAppsListFromFileSystemErrorEventArgs args)
		{
			UpdateAppsListFromFileSystemError?.Invoke(this, args);
		}
		#endregion
	}
}
