/*
 * Code-behind for the connection details overlay. When the protection label loads, it replaces the
 * label's content with a wrapped, centered TextBlock. In that TextBlock, the first
 * case-insensitive occurrence of one localized phrase inside another is drawn in the highlight
 * color.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DrasaVo.Localization;
using DrasaVo.Views.Layers;

namespace DrasaVo.Views.ModalOverlays
{
    public partial class ConnectionDetails
    {
        const string HighlightForeground = "#F9A319";

        public ConnectionDetails()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Splits the header into three runs around the first case-insensitive match of cmpText,
        /// and only the middle run gets the highlight brush. For example, header "You are
        /// protected" with cmpText "protected" gives index 8 and the runs "You are ", "protected"
        /// and "". The matched run keeps the header's own casing. With no match, the whole header
        /// becomes one plain run.
        /// </summary>
        private void CompareChangeIsProtectedColor(object sender, string header, string cmpText)
        {
            var textField = sender as Label;
            var textBlock = new TextBlock();
            textBlock.TextWrapping = TextWrapping.Wrap;
            textBlock.TextAlignment = TextAlignment.Center;

            int index = header.ToLower().IndexOf(cmpText.ToLower());

            if (index != -1)
            {
                Run runWhite = new Run(header.Substring(0, index));
                Run runMatch = new Run(header.Substring(index, cmpText.Length));
                Run runWhite2 = new Run(header.Substring(index + cmpText.Length));

                var converter = new BrushConverter();

                runMatch.Foreground = (Brush)converter.ConvertFrom(HighlightForeground);

                textBlock.Inlines.Add(runWhite);
                textBlock.Inlines.Add(runMatch);
                textBlock.Inlines.Add(runWhite2);
                textField.Content = textBlock;
            }
            else
            {
                Run runWhite = new Run(header);
                textBlock.Inlines.Add(runWhite);
                textField.Content = textBlock;
            }
        }

        private void IsProtected_Loaded(object sender, RoutedEventArgs e)
        {
            string headerTxt = Localization.Resources.IsProtecting;
            string cmpTxt = Localization.Resources.ProtectingYou;
            CompareChangeIsProtectedColor(sender, headerTxt, cmpTxt);
        }
    }
}
