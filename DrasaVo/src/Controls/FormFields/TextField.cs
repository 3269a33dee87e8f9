using System.Windows;
using System.Windows.Controls;

namespace DrasaVo.Controls.FormFields
{
    /// <summary>
    /// A text box that can be marked invalid.
    /// </summary>
    public class TextField : TextBox
    {
        public static readonly DependencyProperty IsInvalidProperty =
            DependencyProperty.Register(nameof(IsInvalid), typeof(bool), typeof(TextField), new PropertyMetadata(false));

        public bool IsInvalid
        {
            get => (bool)GetValue(IsInvalidProperty);
            set => SetValue(IsInvalidProperty, value);
        }

        public bool HasText => !string.IsNullOrEmpty(Text);
    }
}
