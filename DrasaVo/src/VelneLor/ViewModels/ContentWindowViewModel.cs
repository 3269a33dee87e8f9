using System;
using System.Threading;
using System.Windows;
using Catel.Data;
using Catel.IoC;
using Catel.MVVM;
using WelleRo.Utilities;
using VelneLor.Classes;
using VelneLor.Messages;

namespace VelneLor.ViewModels
{
    /// <summary>
    /// Simpler way to show a content window with dialog semantics.
    /// Largely useful for chained modality, like modal statuses or progress indicators.
    /// 
    /// IMPLEMENTATION NOTES:
    /// 
    /// Ways to use this:
    /// 
    /// 1. Anywhere where a model is appropriate, instantiate the model (but don't show),
    ///    then call ShowContent on the appropriate view.  Use the dialog bool? result
    ///    to control containing model logic.  NOTE:  This is the preferred usage,
    ///    as it makes creating synchronous UI behavior in (cooperative implementation)
    ///    trivial (since Dispose() will end all waits if the container view is closed).
    ///    
    /// 2. Use as base by subclassing, without overriding ShowContent (via Start) - 
    ///    create subclass, and override Start to process model logic, and this will end
    ///    the waiting on return.  NOTE: Don't use dialog set result unless you have also
    ///    overriden GetDialogResult, to see check result.
    ///    
    /// 3. Use subclassed but override ShowContent so you can inspect the result and
    ///    do other work based on result.  Optionally, do any wait work including
    ///    showing some content by just setting blocking it on this.GetDialogResult().
    ///    
    /// 4. If the view is closed via close button, or the container Disposed, any calls
    ///    to ShowContent will return null unless overriden.  If the view was shown via
    ///    ShowContent then Dispose or CloseContent will end the wait, so any calls
    ///    after that point will return null.
    /// </summary>
    public class ContentWindowViewModel : FenlatecViewModel, IDisposable
    {
        /// <summary>
        /// The window title.
        /// </summary>
        public static readonly PropertyData WindowTitleProperty =
            RegisterProperty(nameof(WindowTitle), typeof(string));
        public string WindowTitle
        {
            get => GetValue<string>(WindowTitleProperty);
            protected set => SetValue(WindowTitleProperty, value);
        }
        
        /// <summary>
        /// The content to show in the metro window.
        /// </summary>
        public static readonly PropertyData ContentProperty = RegisterProperty(nameof(ShownContent), typeof(FrameworkElement));
        public FrameworkElement ShownContent
        {
            get => GetValue<FrameworkElement>(ContentProperty);
            protected set => SetValue(ContentProperty, value);
        }


        /// <summary>
        /// Starts unsignalled; ShowView resets it before each display, and CloseContent or Dispose
        /// sets it to release the waiting caller.
        /// </summary>
        protected ManualResetEvent contentShowingSynchronyResetEvent = new ManualResetEvent(initialState: false);

        private bool? currentDialogResult = null;

        private Action<ContentWindowViewLoadedMessage> loadedHandler;

        private Action<ContentWindowViewClosedMessage> closedHandler;

        /// <summary>
        /// Blergh, sometimes the user clicks new connect before the view is shown.  Leaving for safety.  Whatever.
        /// </summary>
        protected ContentWindowViewModel()
        {
            // Each handler is kept in a field because Unregister needs the same delegate instance
            // that was registered.
            loadedHandler = (msg) => Start();
            closedHandler = (msg) => OnClose();
            ContentWindowViewLoadedMessage.Register(this, loadedHandler);
            ContentWindowViewClosedMessage.Register(this, closedHandler);
        }

        public ContentWindowViewModel(string windowTitle)
            : this()
        {
            WindowTitle = windowTitle;
        }

        protected virtual void Start()
        {
            ServiceLocator.Default.ResolveType<IUIHelper>().UpdateCurrentThreadLocale();

            LogInfo("ContentWindowViewModel.OnLoad called with default behavior: view loaded. No override specified.");
        }

        protected bool? ShowContent<View>(ViewModelBase viewModel,
                                       string temporaryTitle = null,
                                       bool throwOnClosed = false)
                                       where View : FrameworkElement, new()
        {
            // The event is null after disposal, so waiting would not block; throwing here makes
            // misuse visible instead.
            if (disposed)
            {
                throw new ObjectDisposedException("ContentWindowViewModel (CWVM)", "Cannot show dialog after disposal.");
            }

            // Set once the host window sends its closed message; it never resets, so this instance
            // shows nothing after its window closes.
            if (closed)
            {
                if (throwOnClosed)
                {
                    throw new InvalidOperationException("CWVM: Cannot show dialog because view is closed.");
                }
                return null;
            }

            if (temporaryTitle == null)
            {
                ShowView<View>(viewModel);
            }
            else
            {
                ShowView<View>(viewModel, temporaryTitle);
            }
            // Read only after the wait ends, so it holds whatever SetResult stored while the
            // content was shown, or null if nothing was set.
            return currentDialogResult;
        }

        protected void SetResult(bool? result)
        {
            currentDialogResult = result;
            LogInfo("CWVM: Set new dialog result.");
        }

        protected void CloseContent()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("ContentWindowViewModel", "Cannot close content after disposal.");
            }

            EndWaiting();
            LogInfo("CWVM: View closed.");
        }

        protected void Close()
        {
            LogInfo("CWVM: Closing content window and any remaining view.");
            CloseContent();
            LogInfo("CWVM: Finalizing dialog result and closing content window.");
            // The result goes to the window as a message; because setting DialogResult closes the
            // window, this also dismisses it.
            Dispatch(() =>
                {
                    ContentWindowViewSetDialogResultMessage.SendWith(currentDialogResult);
                });
            LogInfo($"CWVM: Signalled final dialog result of {currentDialogResult}.");
        }

        #region Internal Implementation

        private void ShowView<View>(ViewModelBase vm, string temporaryTitle) where View : FrameworkElement, new()
        {
            // Keep track of original title
            string title = WindowTitle;
            Dispatch(() =>
            {
                WindowTitle = temporaryTitle;
            });
            LogInfo("CWVM: Showing view with temporary title.");
            ShowView<View>(vm);
            LogInfo("CWVM: Restoring original title after window closed.");
            Dispatch(() =>
             {
                 WindowTitle = title;
             });
        }

        private void ShowView<View>(ViewModelBase vm) where View : FrameworkElement, new()
        {
            // The reset must come before the content is assigned, or a close that happens quickly
            // could be lost and the wait would never end.
            SetupToShowContentSynchronusly();
            LogInfo($"CWVM: Showing view.");
            Dispatch(() =>
                     {
                         var view = new View() { DataContext = vm };
                         ShownContent = view;
                     });
            // This blocks the calling thread until CloseContent or Dispose sets the event, so it
            // must not run on the thread that Dispatch targets.
            WaitForCloseContent();
        }

        /// <summary>
        /// Sets up so the system wait events will be triggered once the content window is dismissed
        /// </summary>
        private void SetupToShowContentSynchronusly()
        {
            LogInfo("CWVM: Preparing to show view synchronously.");
            contentShowingSynchronyResetEvent.Reset();
        }

        /// <summary>
        /// Waits for the shown content window to be closed
        /// </summary>
        private void WaitForCloseContent()
        {
            LogInfo("CWVM: Waiting for view to close.");
            // The null check covers a Dispose that ran first; after that point the call returns at
            // once.
            contentShowingSynchronyResetEvent?.YieldingInfiniteWaitOne();
        }

        private void EndWaiting()
        {
            LogInfo("CWVM: Ending wait for view close.");
            contentShowingSynchronyResetEvent?.Set();
        }

        private void OnClose()
        {
            LogInfo("CWVM: Containing view closed.");
            closed = true;
        }

        private void Dispatch(Action action)
        {
            this.GetServiceLocator().ResolveType<IUIHelper>().Dispatch(action);
        }

        #endregion

        #region IDisposable Support

        private bool disposed = false;

        private bool closed = false;


        public void Dispose()
        {
            if (!disposed)
            {
                // Setting the event before disposing it releases any thread still waiting in
                // ShowContent, which then returns null.
                contentShowingSynchronyResetEvent?.Set();
                contentShowingSynchronyResetEvent?.Dispose();

                ContentWindowViewLoadedMessage.Unregister(this, loadedHandler);
                ContentWindowViewClosedMessage.Unregister(this, closedHandler);

                currentDialogResult = null;
                loadedHandler = null;
                closedHandler = null;
                disposed = true;
                contentShowingSynchronyResetEvent = null;
            }
        }
        #endregion
    }
}
