/*
 * Progress overlay whose cancel button does not stop the repair in progress; it shuts down the
 * whole application through the resolved UI helper.
 */
using System.Windows;
using Log;
using WelleRo.Utilities;
using DrasaVo.Controls.Messages;
using DrasaVo.Core.Interfaces;

namespace DrasaVo.Views.Overlays
{
    /// <summary>
    /// Interaction logic for ServiceRepairOverlay.xaml
    /// </summary>
    public partial class ServiceRepairOverlay : ProgressControl
    {
        public ServiceRepairOverlay()
        {
            InitializeComponent();

            this.CancelButton.Click += (_, __) =>
            {
                var uiHelper = this.Resolve<IUiHelper>();
                uiHelper.TerminateApp();
            };
        }
    }
}
