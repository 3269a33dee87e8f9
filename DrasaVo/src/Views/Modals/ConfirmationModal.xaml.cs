/*
 * Confirmation dialog in which each button writes the choice into the view model's Confirmed flag
 * before closing. The flag is therefore set by the time the dialog has closed.
 */
using System.Windows;
using DrasaVo.Controls.Messages;
using DrasaVo.ViewModels;

namespace DrasaVo.Views.Modals
{
    public partial class ConfirmationModal
    {
        public ConfirmationModal()
        {
            InitializeComponent();
        }

        private void HandleCancelPressed(object sender, RoutedEventArgs e)
        {
            (DataContext as ConfirmationModalViewModel).Confirmed = false;
            Close();
        }

        private void HandleConfirmPressed(object sender, RoutedEventArgs e)
        {
            (DataContext as ConfirmationModalViewModel).Confirmed = true;
            Close();
        }
    }
}
