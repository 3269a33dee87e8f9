using System.Windows;

namespace DrasaVo.Views.Layers
{
    /// <summary>
    /// A full screen of the secondary layer, with a back or close button as
    /// <see cref="IconType"/> says.
    /// </summary>
    public class SecondaryScreen : FeatureScreen
    {
        public static readonly DependencyProperty IconTypeProperty =
            DependencyProperty.Register(nameof(IconType), typeof(SecondaryScreenIcon), typeof(SecondaryScreen), new PropertyMetadata(SecondaryScreenIcon.Back));

        public SecondaryScreenIcon IconType
        {
            get => (SecondaryScreenIcon)GetValue(IconTypeProperty);
            set => SetValue(IconTypeProperty, value);
        }
    }
}
