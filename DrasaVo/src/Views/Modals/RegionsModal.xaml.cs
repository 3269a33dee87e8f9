/*
 * Region picker in which the pressed button's CommandParameter, as a string, becomes the view
 * model's Region before the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using DrasaVo.Controls.Messages;
using DrasaVo.ViewModels.Customize.ConnectionType;

namespace DrasaVo.Views.Modals
{
    public partial class RegionsModal
    {
        public RegionsModal()
        {
            InitializeComponent();
        }

        private void HandleSelectedRegion(object sender, RoutedEventArgs e)
        {
            (DataContext as RegionsModalViewModel).Region = (sender as Button).CommandParameter.ToString();
            Close();
        }
    }
}
