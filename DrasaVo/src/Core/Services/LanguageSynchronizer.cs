/*
 * The constructor subscribes to IPC-connected messages, and Dispose unsubscribes the same handler,
 * so publishing continues until Dispose is called. On each connection the language service's
 * preferred culture is read and sent as the "UiLanguage" setting. Failures are only logged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Catel.Messaging;
using JaltaVan.Channels;
using WelleRo.Utilities;
using Log;
using DrasaVo.Messages;
using Catel.Services;
using System.Globalization;
using IPC.Messages;

namespace DrasaVo.Core.Services
{
    // Sends the language selected in the UI to the service each time the IPC connection is established.
    public class LanguageSynchronizer : IDisposable
    {
        public LanguageSynchronizer()
        {
            IpcConnectedMessage.Register(this, HandleIpcConnectedMessage);
        }
        
        public void Dispose()
        {
            IpcConnectedMessage.Unregister(this, HandleIpcConnectedMessage);
        }
        
        private void HandleIpcConnectedMessage(IpcConnectedMessage msg)
        {
            // The returned task is not awaited; the handler returns at once and the send finishes
            // in the background.
            PublishCurrentUiLanguageOverIpc();
        }

        private async Task PublishCurrentUiLanguageOverIpc()
        {
            ICommunicator communicator = this.Resolve<ICommunicator>();
            ILogger logger = this.Resolve<ILogger>();

            CultureInfo uiLanguage;
            uiLanguage = this.Resolve<ILanguageService>().PreferredCulture;

            try
            {
                // Waits up to 30 seconds. The culture is read at connect time, so a later language
                // change is not sent until the next connection.
                await communicator.Send(new SettingPublishIpcMessage<CultureInfo>("UiLanguage", uiLanguage), CancellationToken.None, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
            }
            catch (TimeoutException)
                {
                logger.Log(AlertLevels.Error, "Timed out while trying to send UI language to service");
            }
            catch (Exception ex)
            {
                logger.Log(AlertLevels.Error, $"Failed to send UI language to service: {ex}");
            }
        }
    }
}
