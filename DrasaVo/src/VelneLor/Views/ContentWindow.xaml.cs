/*
 * Hosts a WPF window that reports its lifecycle and takes remote commands through Catel messages.
 * On load it broadcasts a loaded message, and on close it broadcasts a closed message and then
 * unsubscribes. Incoming close and dialog-result messages are passed through the IUIHelper
 * dispatcher before they touch the window.
 */
using Catel.IoC;
using Catel.Messaging;
using System;
using System.Threading;
using System.Windows;
using VelneLor.Messages;

namespace VelneLor.Views
{
    /// <summary>
    /// Interaction logic for ContentWindow.xaml
    /// </summary>
    public partial class ContentWindow : Window, IDisposable
    {
        bool disposed = false;

        public ContentWindow()
        {
            InitializeComponent();
            ServiceLocator.Default.ResolveType<IUIHelper>().LocalizeUI(this, Thread.CurrentThread, force: false);

            // Swapping from registered view model to loaded messages means if a
            // user presses tries to load and quickly close the launcher,
            // the associated view model will/should be canceled/disposed.
            // No more half-loaded launcher.
            this.Loaded += OnLoaded;
            Closed += OnClosed;

            ContentWindowViewCloseMessage.Register(this, DispatchClose);
            ContentWindowViewSetDialogResultMessage.Register(this, SetDialogResult);
        }

        private void DispatchClose(ContentWindowViewCloseMessage msg)
        {
            // The close request can arrive from a worker thread, so Close runs through the
            // dispatcher, because WPF only allows window access from its owning thread.
            this.GetServiceLocator().ResolveType<IUIHelper>().Dispatch(() =>
            {
                this.Close();
            });
        }

        private void SetDialogResult(ContentWindowViewSetDialogResultMessage msg)
        {
            // DialogResult is assigned the message's nullable bool on the dispatcher, for the same
            // reason.
            this.GetServiceLocator().ResolveType<IUIHelper>().Dispatch(() => DialogResult = msg.Data);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ContentWindowViewLoadedMessage.SendWith();
        }
        
        private void OnClosed(object sender, EventArgs e)
        {
            ContentWindowViewClosedMessage.SendWith();
            // Dispose runs after the closed message is sent and drops this window's event and
            // message subscriptions.
            this.Dispose();
        }
        #region IDisposable Members

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            Loaded -= OnLoaded;
            Closed -= OnClosed;

            ContentWindowViewCloseMessage.Unregister(this, DispatchClose);
            ContentWindowViewSetDialogResultMessage.Unregister(this, SetDialogResult);
        }

        #endregion
    }
}
