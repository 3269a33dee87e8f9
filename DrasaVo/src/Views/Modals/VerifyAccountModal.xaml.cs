/*
 * Account verification dialog whose code-behind loads its markup and closes the dialog when the
 * close handler fires.
 */
using System.Windows;
using DrasaVo.Controls.Messages;

namespace DrasaVo.Views.Modals
{
    /// <summary>
    /// Interaction logic for VerifyAccountModal.xaml
    /// </summary>
    public partial class VerifyAccountModal
    {
        public VerifyAccountModal()
        {
            InitializeComponent();
        }

        private void HandleClosePressed(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
