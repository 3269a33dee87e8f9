/*
 * Code-behind that only loads the dialog's markup and adds no behavior of its own.
 */
using DrasaVo.Controls.Messages;

namespace DrasaVo.Views.Modals
{
    /// <summary>
    /// Interaction logic for SettingsChangeReconnectModal.xaml
    /// </summary>
    public partial class SettingsChangeReconnectModal
    {
        public SettingsChangeReconnectModal()
        {
            InitializeComponent();
        }
    }
}
