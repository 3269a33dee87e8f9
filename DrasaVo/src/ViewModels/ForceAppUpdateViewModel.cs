/*
 * Backs a modal update overlay with two commands: one asks an update service, if registered, to
 * install the update; the other opens a configured learn-more link.
 */
using System.Windows.Input;
using Catel.IoC;
using Catel.MVVM;
using WelleRo.Utilities;
using Log;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using DrasaVo.ViewModels.Layers;

namespace DrasaVo.ViewModels
{
    public class ForceAppUpdateViewModel : ModalOverlayScreenViewModel
    {
        public ICommand UpdateNowCommand { get; }
        public ICommand LearnMoreCommand { get; }

        public ForceAppUpdateViewModel()
        {
            UpdateNowCommand = new Command(UpdateNow);
            LearnMoreCommand = new Command(OpenLeanMoreLink);
        }

        private void UpdateNow()
        {
            InstallUpdate();
        }

        private void InstallUpdate()
        {
            // ResolveOrDefault yields null when no service is registered, and the null-conditional
            // call then makes the command do nothing instead of throwing.
            var updateService = this.ResolveOrDefault<IUpdateService>();
            updateService?.InstallUpdate();
        }
        
        private void OpenLeanMoreLink()
        {
            var urls = this.Resolve<IUrls>();
            // A failed open is only logged, so the overlay stays as it is.
            if (!urls.TryOpenLink(urls.ForceUpdateLearnMoreLink))
            {
                this.Resolve<ILogger>().Log(AlertLevels.Error, "Could not open Learn More link");
            }
        }
    }
}
