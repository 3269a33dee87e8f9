/*
 * Dialog for entering a trusted network that exposes a bindable command for clearing its text box.
 */
using System.Windows;
using System.Windows.Input;
using DrasaVo.Controls.Messages;
using Catel.MVVM;

namespace DrasaVo.Views.Modals
{
    public partial class EnterTrustedNetworkModal
    {
        public static readonly DependencyProperty ClearTextCommandProperty = DependencyProperty.Register("ClearTextCommand", typeof(ICommand), typeof(EnterTrustedNetworkModal), new PropertyMetadata(null));

        public ICommand ClearTextCommand
        {
            get { return (ICommand)GetValue(ClearTextCommandProperty); }
            set { SetValue(ClearTextCommandProperty, value); }
        }

        public EnterTrustedNetworkModal()
        {
            InitializeComponent();

            // Created after InitializeComponent so the named text box already exists. Setting Text
            // to null empties the box.
            ClearTextCommand = new Command(() => { EnterTrustedNetworkTextBox.Text = null; });
        }
    }
}
