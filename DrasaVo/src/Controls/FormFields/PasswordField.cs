using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DrasaVo.Controls.FormFields
{
    /// <summary>
    /// A password box that can be marked invalid and hands its password on as a
    /// <see cref="SecureString"/> through <see cref="Password"/>; it raises
    /// <see cref="TextChanged"/> as a text field does.
    /// </summary>
    public class PasswordField : UserControl
    {
        public static readonly DependencyProperty IsInvalidProperty =
            DependencyProperty.Register(nameof(IsInvalid), typeof(bool), typeof(PasswordField), new PropertyMetadata(false));

        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.Register(nameof(Password), typeof(SecureString), typeof(PasswordField),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        private readonly PasswordBox _passwordBox = new PasswordBox();

        public PasswordField()
        {
            Content = _passwordBox;
            _passwordBox.PasswordChanged += (sender, e) =>
            {
                Password = _passwordBox.SecurePassword;
                TextChanged?.Invoke(this, new TextChangedEventArgs(TextBoxBase.TextChangedEvent, UndoAction.None));
            };
        }

        public event TextChangedEventHandler TextChanged;

        public bool IsInvalid
        {
            get => (bool)GetValue(IsInvalidProperty);
            set => SetValue(IsInvalidProperty, value);
        }

        public SecureString Password
        {
            get => (SecureString)GetValue(PasswordProperty);
            set => SetValue(PasswordProperty, value);
        }

        public bool HasText => _passwordBox.SecurePassword.Length > 0;
    }
}
