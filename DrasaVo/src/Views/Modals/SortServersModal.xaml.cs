/*
 * Code-behind for a sort dialog: OK just closes it, while Cancel sets Canceled on both the window
 * and its SortServersModalViewModel data context before closing, so the result can be read from
 * either.
 */
using System.Windows;
using DrasaVo.Controls.Messages;
using DrasaVo.ViewModels.Servers;

namespace DrasaVo.Views.Modals
{
    public partial class SortServersModal
    {
        /// <summary>
        /// Stays false unless the cancel handler runs, so other ways of closing count as not
        /// canceled.
        /// </summary>
        public static readonly DependencyProperty CanceledProperty = DependencyProperty.Register("Canceled", typeof(bool), typeof(SortServersModal), new PropertyMetadata(false));

        public bool Canceled
        {
            get { return (bool)GetValue(CanceledProperty); }
            set { SetValue(CanceledProperty, value); }
        }

        public SortServersModal()
        {
            InitializeComponent();
        }

        private void HandleOkPressed(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void HandleCancelPressed(object sender, RoutedEventArgs e)
        {
            // Both flags are set before Close, so they already hold true by the time the window
            // closes.
            Canceled = true;
            (DataContext as SortServersModalViewModel).Canceled = Canceled;
            Close();
        }
    }
}
