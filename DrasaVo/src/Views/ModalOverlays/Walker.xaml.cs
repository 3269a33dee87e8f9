/*
 * Runs a modal overlay whose flip view moves to the next item every few seconds and wraps back to
 * the first. Any selection change restarts the timer. Each header label is rebuilt as a centered,
 * wrapping TextBlock in which the first case-insensitive match of a phrase is styled. The header
 * text comes from the bound WalkerModel when the data context changes, or from localized resources
 * when the label loads.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using DrasaVo.ViewModels.Walker;
using DrasaVo.Views.Layers;

namespace DrasaVo.Views.ModalOverlays
{
    public partial class Walker : ModalOverlayScreen
    {

        /// <summary>
        /// Seconds between automatic advances.
        /// </summary>
        private const int TimeInterval = 4;
        private const int Incr = 1;
        private const int WalkerHighlightFontSize = 28;
        private const string WalkerHighlightForeground = "#F9A319";
        private const string WalkerHighlightFontFamily = "./Assets/Fonts/Rubik/#Rubik Medium Italic";

        private DispatcherTimer Timer = new DispatcherTimer();

        public Walker()
        {
            InitializeComponent();

            Timer.Interval = TimeSpan.FromSeconds(TimeInterval);
            Timer.Tick += new EventHandler((object o, EventArgs a) =>
            {
                // Wraps the index, e.g. with 3 items at index 2: newIndex is 3, so the index drops
                // to -1 and the increment below lands on 0.
                int newIndex = FlipView.SelectedIndex + Incr;
                if (newIndex >= FlipView.Items.Count || newIndex < 0)
                {
                    FlipView.SelectedIndex = -1;
                }

                FlipView.SelectedIndex += Incr;
            });

            Timer.Start();
        }

        /// <summary>
        /// Because the tick's own change also lands here, the next advance always comes one full
        /// interval after the latest change, whether the user or the timer made it.
        /// </summary>
        private void SelectionChangedEvent(object sender, SelectionChangedEventArgs e)
        {
            Timer.Stop();
            Timer.Start();
        }

        private void Header_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any other value, including null, leaves the label as it is.
            if (e.NewValue is WalkerModel newValue)
            {
                var header = newValue.Header;
                var textToCompare = newValue.HeaderWordsChangeFontAndColor;

                CompareChangeHeaderFontAndColor(sender, header, textToCompare);
            }
        }

        /// <summary>
        /// Uses the first walker header resources, whatever the data context.
        /// </summary>
        private void Header_Loaded(object sender, RoutedEventArgs e)
        {
            var header = Localization.Resources.Walker1Header1;
            var textToCompare = Localization.Resources.Walker1Header2;

            CompareChangeHeaderFontAndColor(sender, header, textToCompare);
        }

        /// <summary>
        /// A sender that is not a Label is ignored.
        /// </summary>
        private void CompareChangeHeaderFontAndColor(object sender, string header, string cmpText)
        {
            if (sender is Label label)
            {
                TextBlock textBlock = new TextBlock();
                textBlock.TextWrapping = TextWrapping.Wrap;
                textBlock.TextAlignment = TextAlignment.Center;

                // Find the index of the word to be highlighted
                int index = header.ToLower().IndexOf(cmpText.ToLower());

                if (index != -1)
                {
                    // Text before the highlighted word
                    Run run1 = new Run(header.Substring(0, index));

                    // Highlighted word
                    Run run2 = new Run(header.Substring(index, cmpText.Length));

                    // Text after the highlighted word
                    Run run3 = new Run(header.Substring(index + cmpText.Length));

                    // Parses the hex color string into a brush.
                    BrushConverter converter = new System.Windows.Media.BrushConverter();

                    // Apply the new font color and size to the highlighted word
                    run2.Foreground = (Brush)converter.ConvertFrom(WalkerHighlightForeground);
                    run2.FontSize = WalkerHighlightFontSize;
                    run2.FontWeight = FontWeights.Bold;
                    // Resolves the font path against the application's pack root, and the part
                    // after "#" names the face.
                    run2.FontFamily = new FontFamily(new Uri("pack://application:,,,/"), WalkerHighlightFontFamily);

                    // Add the runs to the Label's content
                    textBlock.Inlines.Add(run1);
                    textBlock.Inlines.Add(run2);
                    textBlock.Inlines.Add(run3);

                    label.Content = textBlock;
                }
                else
                {
                    // With no match, the whole header is one unstyled run, still centered and
                    // wrapping.
                    var words = new Run(header);
                    textBlock.Inlines.Add(words);
                    label.Content = textBlock;
                }
            }
        }
    }
}
