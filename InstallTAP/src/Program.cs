/*
 * Registers the services, then deletes and reinstalls two TAP adapters one at a time and waits for
 * a key press. Each adapter is fully deleted and then installed before the next begins, because
 * Main blocks on each task in turn.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Catel.IoC;
using WelleRo.TeltaLix;
using WelleRo.Networking;
using WelleRo.Threading;
using CybeDex;
using CybeDex.Enums;
using Log;

namespace InstallTAP
{
    public class Program
	{
		private static void Main()
		{
            // setup the service locator with required stuff
            ServiceLocator.Default.RegisterInstance<IInformation>(new Information());
            ServiceLocator.Default.RegisterInstance<IAvailability>(new Availability());

            // setup a basic logger
            ServiceLocator.Default.RegisterInstance<ILogger>(ConsoleLogger.Instance);

            Console.WriteLine(
                "This utility will delete previously installed TAP adapters and reinstall them.\n");

            // Wait blocks this thread, but the awaits in HandleATap use ConfigureAwait(false), so
            // their continuations need not return here. If a task fails, Wait throws an
            // AggregateException, which skips the second adapter and the key prompt.
            using (var ctx = new ScopedSynchronizationContext())
            {
                // start the task and wait for it to finish
                HandleATap(
                    TapAdapterType.Velnelor, "TAP-VelneLor", "tapvelnelor", "./OpenVPN/driver/OemWin2k.inf").Wait();
                HandleATap(
                    TapAdapterType.BuiltInWindows, "TAP-Windows", "tap0901", "./OpenVPN/driver/OemVista.inf").Wait();
            }

			Console.WriteLine("\nPress any key to exit.");
			Console.ReadKey();
		}

        private static async Task HandleATap(TapAdapterType type, string descPrefix, string hardwareId, string infPath)
        {
            // Each call builds its own manager from the description prefix, hardware ID and INF
            // path it receives.
            var interfaceManager = new OpenVPNInterfaceManager(descPrefix, hardwareId, infPath);

            Console.WriteLine(
                string.Format("\nAttempting to delete {0}.\n", type));

            // delete the tap adapter
            await interfaceManager.DeleteTap().ConfigureAwait(false);

            Console.WriteLine(
                string.Format("\nAttempting to install {0} if it is not present.\n", type));

            // install the tap, acknowledging any EULA
            await interfaceManager.InstallTapIfNotPresent(CancellationToken.None, true).ConfigureAwait(false);
        }
    }
}
