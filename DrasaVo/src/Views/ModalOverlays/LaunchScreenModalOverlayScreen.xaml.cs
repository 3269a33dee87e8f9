/*
 * Code-behind for the launch overlay. When the caption label loads, it joins two localized title
 * parts with a space. It then replaces the label with a wrapped, centered TextBlock in which the
 * second part is bold, larger, uses the highlight color and uses a packaged Rubik font.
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
    public partial class LaunchScreen
    {
        private const int HighlightFontSize = 28;
        private const string HighlightForeground = "#F9A319";
        /// <summary>
        /// Resolved against the application pack URI base when the font is built below; the text
        /// after # is the family name inside that folder.
        /// </summary>
        private const string HighlightFontFamily = "./Assets/Fonts/Rubik/#Rubik Medium";

        public LaunchScreen()
        {
            InitializeComponent();
        }

        private void Caption_Loaded(object sender, RoutedEventArgs e)
        {
            string headerTxt = Localization.Resources.LaunchScreenTitlePart1 + " " + Localization.Resources.LaunchScreenTitlePart2;
            string cmpTxt = Localization.Resources.LaunchScreenTitlePart2;
            ChangeHeaderFontAndColorByCompare(sender, headerTxt, cmpTxt);
        }

        /// <summary>
        /// Looks for the first case-insensitive match of cmpText in header. Because Caption_Loaded
        /// builds header as part1 + " " + part2, the match is usually at part1's length plus one.
        /// The first run then holds part1 and the space, the second holds part2, and the third is
        /// empty. With no match, the header stays one plain run.
        /// </summary>
        private void ChangeHeaderFontAndColorByCompare(object sender, string header, string cmpText)
        {
            Label lblHeader = sender as Label;
            TextBlock textBlock = new TextBlock();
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
                runMatch.FontSize = HighlightFontSize;
                runMatch.FontWeight = FontWeights.Bold;
                runMatch.FontFamily = new FontFamily(new Uri("pack://application:,,,/"), HighlightFontFamily);

                textBlock.Inlines.Add(runWhite);
                textBlock.Inlines.Add(runMatch);
                textBlock.Inlines.Add(runWhite2);
                lblHeader.Content = textBlock;
            }
            else
            {
                Run runWhite = new Run(header);
                textBlock.Inlines.Add(runWhite);
                lblHeader.Content = textBlock;
            }
        }
    }
}
