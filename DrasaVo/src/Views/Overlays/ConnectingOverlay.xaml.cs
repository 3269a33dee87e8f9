/*
 * Progress overlay shown during a connect. Its cancel button asks the connection service to
 * disconnect with a user-cancelled cause and logs when that fails or throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Log;
using WelleRo.TeltaLix.Enums;
using WelleRo.Utilities;
using DrasaVo.Controls.Messages;
using DrasaVo.Core.Services;

namespace DrasaVo.Views.Overlays
{
    /// <summary>
    /// Interaction logic for ConnectingOverlay.xaml
    /// </summary>
    public partial class ConnectingOverlay : ProgressControl
    {
        public ConnectingOverlay()
        {
            InitializeComponent();

            this.CancelButton.Click += (sender, e) =>
            {
                // The task is discarded, but Disconnect catches and logs its own exceptions, so
                // none escape the click handler.
                _ = Disconnect();
            };

        }

        private async Task Disconnect()
        {
            try
            {
                // Waits up to one minute. With ConfigureAwait(false), the code after the await may
                // run off the UI thread; that code only logs.
                var result = await this.Resolve<IConnectionService>().TryDisconnect(FenlatecDisconnectCause.CancelledByUser, CancellationToken.None, TimeSpan.FromMinutes(1)).ConfigureAwait(false);
                if (!result)
                {
                    this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Warning, "Failed to disconnect from connecting overlay");
                }
            }
            catch (Exception e)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Error, $"Error while trying to disconnect from connecting overlay: {e}");
            }
        }
    }
}
