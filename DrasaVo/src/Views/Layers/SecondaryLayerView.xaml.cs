/*
 * Keeps an ordered list of secondary screens and shows the last one. Display messages move a
 * screen to the top, and dismiss messages remove it. The layer collapses when no screen remains.
 * Both message handlers run through the view's dispatcher, so the list is changed on the UI
 * thread.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DrasaVo.Core.Interfaces;
using DrasaVo.Messages.Layers;

namespace DrasaVo.Views.Layers
{
    /// <summary>
    /// The secondary layer: the screens shown by <see cref="DisplaySecondaryScreenMessage"/>, the
    /// latest on top; a screen taken away by <see cref="DismissSecondaryScreenMessage"/> is
    /// announced by <see cref="SecondaryScreenDismissedMessage"/>.
    /// </summary>
    public partial class SecondaryLayerView : UserControl
    {
        /// <summary>
        /// Ordered from oldest to newest, and the last entry is the one shown. Display keeps each
        /// screen in it at most once.
        /// </summary>
        private readonly List<IFenlatecViewModel> _screens = new List<IFenlatecViewModel>();

        public SecondaryLayerView()
        {
            InitializeComponent();
            DisplaySecondaryScreenMessage.Register(this, message => Dispatcher.Invoke(() => Display(message.Data)));
            DismissSecondaryScreenMessage.Register(this, message => Dispatcher.Invoke(() => Dismiss(message.Data)));
        }

        private void Display(IFenlatecViewModel screen)
        {
            // Removing first moves an already listed screen to the top instead of adding it twice;
            // for example, [A, B] displaying A gives [B, A].
            _screens.Remove(screen);
            _screens.Add(screen);
            ShowTopScreen();
        }

        private void Dismiss(IFenlatecViewModel screen)
        {
            _screens.Remove(screen);
            ShowTopScreen();
            // Sent after the layer has updated, even when the screen was not in the list.
            SecondaryScreenDismissedMessage.SendWith(screen);
        }

        private void ShowTopScreen()
        {
            Screen.Content = _screens.LastOrDefault();
            // The whole layer collapses when no screen is left to show.
            Visibility = Screen.Content == null ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
