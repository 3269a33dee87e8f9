/*
 * Opens and closes the overflow menu by setting the view model's IsOverflowMenuOpen when the open
 * and close messages arrive. Pressing an entry or the background asks the data context to close
 * the menu.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrasaVo.Core.Interfaces;
using DrasaVo.Messages;
using DrasaVo.ViewModels.Overflow;

namespace DrasaVo.Views.Overflow
{
    /// <summary>
    /// The overflow menu: it opens and closes on the menu's messages; an entry closes it.
    /// </summary>
    public partial class OverflowMenuView : UserControl
    {
        public OverflowMenuView()
        {
            InitializeComponent();
            OverflowMenuOpenMessage.Register(this, message => SetOpen(true));
            OverflowMenuCloseMessage.Register(this, message => SetOpen(false));
        }

        private void SetOpen(bool isOpen)
        {
            // The flag is set through the view's dispatcher, so the change reaches the view model
            // on the UI thread.
            Dispatcher.Invoke(() =>
            {
                // Nothing changes unless the data context is an OverflowMenuViewModel at the
                // moment the message is handled.
                if (DataContext is OverflowMenuViewModel viewModel)
                {
                    viewModel.IsOverflowMenuOpen = isOpen;
                }
            });
        }

        private void HandleEntryPressed(object sender, RoutedEventArgs e)
        {
            (DataContext as IOverflow)?.Close();
        }

        private void HandleBackgroundPressed(object sender, MouseButtonEventArgs e)
        {
            (DataContext as IOverflow)?.Close();
        }
    }
}
