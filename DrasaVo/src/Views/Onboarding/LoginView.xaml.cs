/*
 * Login form code that keeps the login button enabled only while both the username and password
 * fields have text. When an invalid-credentials message names the username currently typed, both
 * fields are marked invalid; editing a field clears that field's mark. The message subscription
 * made in the constructor is removed in Dispose.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Catel.Messaging;
using WelleRo.Utilities;
using DrasaVo.Core.Interfaces;
using DrasaVo.Localization;
using DrasaVo.Messages;
using DrasaVo.Views.Layers;

namespace DrasaVo.Views.Onboarding
{
    /// <summary>
    /// Interaction logic for LoginView.xaml
    /// </summary>
    public partial class LoginView : FeatureScreen, IDisposable
    {
        public LoginView()
        {
            InitializeComponent();
            // Runs after InitializeComponent so the fields exist; with both fields empty, the
            // button starts out disabled.
            UpdateLoginAbility();

            MessageBase<InvalidCredentialsMessage, string>.Register(
                this,
                OnInvalidCredentialsMessageReceived, null);

            this.UserNamelbl.Text =  $"{Localization.Resources.Username}/{Localization.Resources.Email}";
        }

        public void Dispose()
        {
            MessageBase<InvalidCredentialsMessage, string>.Unregister(
                this,
                OnInvalidCredentialsMessageReceived, null);
        }

        private void OnInvalidCredentialsMessageReceived(InvalidCredentialsMessage msg)
        {
            // InvokeAsync moves the field updates onto the UI thread. A message whose Data differs
            // from the current username, for example for a name that has since been edited,
            // changes nothing.
            this.Dispatcher.InvokeAsync(() =>
            {
                if (msg.Data == UsernameField.Text)
                {
                    PasswordField.IsInvalid = true;
                    UsernameField.IsInvalid = true;
                }
            });
        }

        private void OnPasswordChanged(object sender, TextChangedEventArgs e)
        {
            UpdateLoginAbility();
            PasswordField.IsInvalid = false;
        }

        private void OnUsernameChanged(object sender, TextChangedEventArgs e)
        {
            UpdateLoginAbility();
            UsernameField.IsInvalid = false;
        }

        private void UpdateLoginAbility()
        {
            this.LoginButton.IsEnabled = PasswordField.HasText && UsernameField.HasText;
        }
    }
}
