/*
 * Builds each toast as a borderless WPF window in code, with the icon on one side, the buttons on
 * the other and the text between them. It keeps the shown window in one field. Closing a toast in
 * any way (a button, a click on its text, the timer, or a newer toast replacing it) runs that
 * window's Closed handler. The handler stops the timer, clears the field and runs the toast's
 * cleanup action.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DrasaVo.ToastLib
{
    /// <summary>
    /// Shows toasts as small windows in the bottom corner of the work area, on top of the others;
    /// a new toast takes the place of the one shown. Call it on the UI thread.
    /// </summary>
    public class ToastManager
    {
        /// <summary>
        /// Fixed from the culture at construction. It sets the layout direction and the corner each
        /// toast goes to.
        /// </summary>
        private readonly FlowDirection _flowDirection;
        /// <summary>
        /// The toast now shown; null when none is shown.
        /// </summary>
        private Window _window;

        public ToastManager(CultureInfo culture)
        {
            _flowDirection = culture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        }

        public void ShowToast(Toast toast)
        {
            // Closing the old window runs its Closed handler right away, so its cleanup runs and
            // the field is cleared before the new toast is built.
            _window?.Close();

            var text = new StackPanel { Margin = new Thickness(8) };
            text.Children.Add(new TextBlock { Text = toast.BoldText, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
            // The expander is added only when there is a second line; ExpanderText is its header.
            if (!string.IsNullOrEmpty(toast.SecondLine))
            {
                text.Children.Add(new Expander
                {
                    Header = toast.ExpanderText,
                    Content = new TextBlock { Text = toast.SecondLine, TextWrapping = TextWrapping.Wrap },
                });
            }

            // The width is fixed at 340 and the height follows the content. ShowActivated false
            // keeps the toast from taking focus from the window the user is in.
            var window = new Window
            {
                Width = 340,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                FlowDirection = _flowDirection,
            };

            var buttons = new StackPanel { Margin = new Thickness(8), VerticalAlignment = VerticalAlignment.Center };
            if (toast.HasButtons)
            {
                var close = new Button { Content = toast.TopButtonText, Margin = new Thickness(0, 0, 0, 4) };
                close.Click += (sender, e) => window.Close();
                buttons.Children.Add(close);
                // With buttons but no bottom text, only the close button is shown, and
                // BottomButtonAction is never reachable.
                if (!string.IsNullOrEmpty(toast.BottomButtonText))
                {
                    var action = new Button { Content = toast.BottomButtonText };
                    action.Click += (sender, e) =>
                    {
                        toast.BottomButtonAction?.Invoke();
                        window.Close();
                    };
                    buttons.Children.Add(action);
                }
            }

            var icon = new Border { Background = GetBrush(toast.IconBackground), Width = 48, Child = new Image { Source = toast.Icon, Margin = new Thickness(8) } };
            var content = new DockPanel();
            // The docked children are added before the text. The DockPanel's last child fills the
            // space that is left, so the text takes the middle.
            DockPanel.SetDock(icon, Dock.Left);
            DockPanel.SetDock(buttons, Dock.Right);
            content.Children.Add(icon);
            content.Children.Add(buttons);
            content.Children.Add(text);
            window.Content = new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Background = Brushes.White, Child = content };

            // Only the text area runs ToastAction. A click on the icon or a button does not.
            text.MouseLeftButtonUp += (sender, e) =>
            {
                toast.ToastAction?.Invoke();
                window.Close();
            };

            var timer = new DispatcherTimer { Interval = toast.ToastLength };
            timer.Tick += (sender, e) => window.Close();
            // Stops the timer so a later tick cannot close the window again. The equality check
            // makes sure a closing toast clears the field only while it is still the one held.
            window.Closed += (sender, e) =>
            {
                timer.Stop();
                if (_window == window)
                {
                    _window = null;
                }

                toast.CleanupAction?.Invoke();
            };

            // ActualWidth and ActualHeight are known only after layout, so the position is set on
            // Loaded. In right-to-left cultures the toast goes to the bottom-left corner,
            // otherwise to the bottom-right.
            window.Loaded += (sender, e) =>
            {
                var area = SystemParameters.WorkArea;
                window.Left = _flowDirection == FlowDirection.RightToLeft ? area.Left : area.Right - window.ActualWidth;
                window.Top = area.Bottom - window.ActualHeight;
            };

            _window = window;
            window.Show();
            timer.Start();
        }

        /// <summary>
        /// Any colour other than Blue or Red gets Goldenrod.
        /// </summary>
        private static Brush GetBrush(ToastColor color)
        {
            switch (color)
            {
                case ToastColor.Blue:
                    return Brushes.SteelBlue;
                case ToastColor.Red:
                    return Brushes.IndianRed;
                default:
                    return Brushes.Goldenrod;
            }
        }
    }
}
