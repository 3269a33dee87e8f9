// Stand-in for Gu.Wpf.FlipView (not served by any registry): shows the selected item of its
// items, with buttons to the previous and next one.

using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Gu.Wpf.FlipView
{
    [TemplatePart(Name = PreviousPartName, Type = typeof(ButtonBase))]
    [TemplatePart(Name = NextPartName, Type = typeof(ButtonBase))]
    public class FlipView : Selector
    {
        public const string PreviousPartName = "PART_Previous";
        public const string NextPartName = "PART_Next";

        static FlipView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FlipView), new FrameworkPropertyMetadata(typeof(FlipView)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild(PreviousPartName) is ButtonBase previous)
            {
                previous.Click += (sender, e) => Flip(-1);
            }

            if (GetTemplateChild(NextPartName) is ButtonBase next)
            {
                next.Click += (sender, e) => Flip(1);
            }
        }

        /// <summary>
        /// The first item is shown as soon as there is one.
        /// </summary>
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (SelectedIndex < 0 && Items.Count > 0)
            {
                SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Moves by <paramref name="step"/> items, wrapping around at either end.
        /// </summary>
        private void Flip(int step)
        {
            if (Items.Count > 0)
            {
                SelectedIndex = ((SelectedIndex + step) % Items.Count + Items.Count) % Items.Count;
            }
        }
    }
}
