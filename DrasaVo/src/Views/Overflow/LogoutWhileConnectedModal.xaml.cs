/*
 * A modal that loads its layout through InitializeComponent and closes itself from its close
 * handler.
 */
using System.Windows;
using DrasaVo.Controls.Messages;

namespace DrasaVo.Views.Overflow
{
    public partial class LogoutWhileConnectedModal : Modal
    {
        public LogoutWhileConnectedModal()
        {
            InitializeComponent();
        }

        private void HandleClosePressed(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
