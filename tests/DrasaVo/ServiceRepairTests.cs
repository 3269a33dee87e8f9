using System;
using System.Threading.Tasks;
using Catel.IoC;
using DrasaVo.Core.Interfaces;
using DrasaVo.ViewModels;
using ServiceManager.Interfaces;
using Tests.QuaveVia;
using Xunit;

namespace Tests.DrasaVo
{
    /// <summary>
    /// The interface started with no service on its pipe: its service repair manager asks (the
    /// confirmation modal of the overlay layer's test double), repairs through ServiceRepair, which
    /// runs ServiceManager.exe beside the program (here the tests) on the stand-in service control
    /// manager (SERVICE_CONTROL_MANAGER, its services kept in the test's folder), and the pipe then
    /// connects to the service it started.
    /// </summary>
    public class ServiceRepairTests : IDisposable
    {
        private readonly RecordingOverlayLayer _overlays = RecordingOverlayLayer.Register();
        private readonly UiHost _ui;

        public ServiceRepairTests()
        {
            var service = new ServiceHost();
            service.Environment["SERVICE_CONTROL_MANAGER"] = "ServiceControlManager";
            service.Environment["SERVICE_CONTROL_MANAGER_STATE"] = service.Folder;
            _ui = new UiHost(service);
        }

        /// <summary>
        /// The service is uninstalled (and so stopped); the stand-in service control manager that
        /// ServiceRepair put in the service locator is taken out again.
        /// </summary>
        public void Dispose()
        {
            _ui.Service.Run("ServiceManager.exe", "Uninstall");
            _ui.Dispose();
            _overlays.Dispose();
            ServiceLocator.Default.RemoveType<INativeMethods>();
            ServiceLocator.Default.RemoveType<IServiceControllerFactory>();
        }

        [Fact]
        public async Task With_no_service_the_interface_asks_installs_and_starts_it_and_connects()
        {
            var started = _ui.StartInterface();

            var prompt = (ConfirmationModalViewModel)await _overlays.Shown(Overlays.ConfirmationModal);
            prompt.Confirmed = true;
            _overlays.Close(Overlays.ConfirmationModal);

            await started;
            Assert.Contains("Show ServiceRepair", _overlays.Calls);
            Assert.Equal("Clear ServiceRepair", _overlays.Calls[_overlays.Calls.Count - 1]);
        }
    }
}
