/*
 * Declares the handler signatures for three operations, each of which reports its completion and
 * its error through its own event-args type: getting an available update spec, optimizing the MTU,
 * and updating the apps list from the file system.
 */
namespace CybeDex.Classes
{
	public delegate void GetAvailableUpdateSpecCompletedEventHandler(object sender, GetAvailableUpdateSpecCompletedEventArgs e);
	public delegate void GetAvailableUpdateSpecErrorEventHandler(object sender, GetAvailableUpdateSpecErrorEventArgs e);
	/// <summary>
	/// Both MTU handlers take the GetOptimizedMtu event-args types, so subscribers must use those
	/// type names.
	/// </summary>
	public delegate void OptimizeMtuCompletedEventHandler(object sender, GetOptimizedMtuCompletedEventArgs e);
	public delegate void OptimizeMtuErrorEventHandler(object sender, GetOptimizedMtuErrorEventArgs e);
	public delegate void UpdateAppsListFromFileSystemCompletedEventHandler(object sender, UpdateAppsListFromFileSystemCompletedEventArgs e);
	public delegate void UpdateAppsListFromFileSystemErrorEventHandler(object sender, UpdateAppsListFromFileSystemErrorEventArgs e);
}
