/*
 * A modal that loads its layout through InitializeComponent and closes itself from its close
 * handler.
 */
using System.Windows;
using DrasaVo.Controls.Messages;

namespace DrasaVo.Views.AutomaticTroubleshooting
{
    public partial class FailureModal : Modal
    {
        public FailureModal()
        {
            InitializeComponent();
        }

        private void HandleClosePressed(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
