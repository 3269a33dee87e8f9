/*
 * Shows notifications in a snackbar one at a time, with a single slot for a waiting request. Each
 * Show dispatches to the UI thread, where ShowSnackbar either claims the display or replaces the
 * queued entry and closes the current snackbar early. A displayed snackbar slides in and stays
 * until its auto-dismiss delay ends, its button is clicked or Close is called. It then slides out
 * and is reset, and the queued entry starts. IsDisplayingSnackbar and QueuedSnackbar are shared
 * under _syncObject, and Close signals DisplayedSnackbarWaiter. The four layer properties set the
 * snackbar's bottom margin.
 */
using WelleRo.Threading;
using WelleRo.Utilities;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DrasaVo.Core.Interfaces;

namespace DrasaVo.Views.Layers
{
    /// <summary>
    /// Interaction logic for NotificationLayerView.xaml
    /// </summary>
    public partial class NotificationLayerView : INotificationLayer
    {
        /// <summary>
        /// Registered without metadata, so the defaults are Visible, 0.0, false and false; the
        /// first ProcessLayerChanges call therefore gives the snackbar a zero bottom margin.
        /// </summary>
        public static readonly DependencyProperty MainScreenVisibilityProperty =
            DependencyProperty.Register("MainScreenVisibility", typeof(Visibility), typeof(NotificationLayerView));
        public static readonly DependencyProperty NavBarHeightProperty =
            DependencyProperty.Register("NavBarHeight", typeof(double), typeof(NotificationLayerView));
        public static readonly DependencyProperty OverlayShownProperty =
            DependencyProperty.Register("OverlayShown", typeof(bool), typeof(NotificationLayerView));
        public static readonly DependencyProperty SecondaryScreenShownProperty =
            DependencyProperty.Register("SecondaryScreenShown", typeof(bool), typeof(NotificationLayerView));

        /// <summary>
        /// Counted from the end of the slide-in, so an undisturbed snackbar stays on screen about
        /// 0.25 + 2.75 + 0.25 = 3.25 seconds.
        /// </summary>
        private readonly TimeSpan _autoDismissTimeSpan = TimeSpan.FromSeconds(2.75);
        private readonly TimeSpan _snackbarAnimationTimeSpan = TimeSpan.FromSeconds(0.25);
        /// <summary>
        /// One animation is shared by the slide-in and the slide-out, and each call rewrites its To
        /// value; this works because only one snackbar animates at a time. No From is set, so each
        /// run starts from the transform's current offset.
        /// </summary>
        private readonly DoubleAnimation _snackbarAnimation;
        private readonly object _syncObject = new object();
        
        public NotificationLayerView()
        {
            // Must run first because ProcessLayerChanges sets the margin of the Snackbar element
            // it creates.
            InitializeComponent();
            ProcessLayerChanges();

            var easing = new CubicEase
                         {
                             EasingMode = EasingMode.EaseInOut
                         };
            _snackbarAnimation = new DoubleAnimation(0, _snackbarAnimationTimeSpan)
                                 {
                                     EasingFunction = easing
                                 };

            Loaded += OnLoaded;
        }

        public bool SecondaryScreenShown
        {
            get { return (bool) GetValue(SecondaryScreenShownProperty); }
            set { SetValue(SecondaryScreenShownProperty, value); }
        }

        public bool OverlayShown
        {
            get { return (bool) GetValue(OverlayShownProperty); }
            set { SetValue(OverlayShownProperty, value); }
        }

        public double NavBarHeight
        {
            get { return (double) GetValue(NavBarHeightProperty); }
            set { SetValue(NavBarHeightProperty, value); }
        }

        public Visibility MainScreenVisibility
        {
            get { return (Visibility) GetValue(MainScreenVisibilityProperty); }
            set { SetValue(MainScreenVisibilityProperty, value); }
        }

        private bool IsDisplayingSnackbar { get; set; }
        private AsyncEventWaiter DisplayedSnackbarWaiter { get; set; }
        /// <summary>
        /// Holds the message, optional button and completion source of the one request waiting to
        /// be shown; a newer request replaces it.
        /// </summary>
        private Tuple<string, Button, TaskCompletionSource<object>> QueuedSnackbar { get; set; }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == OverlayShownProperty || e.Property == SecondaryScreenShownProperty ||
                e.Property == MainScreenVisibilityProperty || e.Property == NavBarHeightProperty)
            {
                ProcessLayerChanges();
            }
            base.OnPropertyChanged(e);
        }

        private Task AnimateCurrentSnackbarIn()
        {
            var animation = _snackbarAnimation;
            animation.To = 0;
            
            // Each slide-in gets a new transform starting Snackbar.ActualHeight below its resting
            // place, so it rises to offset 0 whatever the old transform held.
            var transform = new TranslateTransform(0, Snackbar.ActualHeight);
            Snackbar.RenderTransform = transform;

            return AnimateVerticalTransform(animation, transform);
        }

        private Task AnimateCurrentSnackbarOut()
        {
            var animation = _snackbarAnimation;
            animation.To = Snackbar.ActualHeight;

            var transform = Snackbar.RenderTransform;
            if (transform == null)
            {
                throw new InvalidOperationException("AnimateCurrentSnackbarOut requires a prior call to AnimateCurrentSnackbarIn");
            }

            return AnimateVerticalTransform(animation, transform);
        }

        private async Task AnimateVerticalTransform(DoubleAnimation animation, Transform transform)
        {
            if (animation == null)
            {
                throw new ArgumentNullException("animation");
            }
            if (transform == null)
            {
                throw new ArgumentNullException("transform");
            }

            // ReSharper disable once RedundantNameQualifier
            var waiter = new WelleRo.Threading.AsyncEventWaiter();
            try
            {
                // Attached before BeginAnimation so a fast completion is not missed. It is
                // detached in finally because the animation object is shared; otherwise later runs
                // would keep signalling old waiters.
                animation.Completed += waiter.SignalHandler;

                transform.BeginAnimation(TranslateTransform.YProperty, animation);
                await waiter.WaitAsync(Timeout.InfiniteTimeSpan, CancellationToken.None);
            }
            finally
            {
                animation.Completed -= waiter.SignalHandler;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Runs once: the handler removes itself, then ends any snackbar that is waiting.
            Loaded -= OnLoaded;

            Close();
        }

        private void ProcessLayerChanges()
        {
            // Example: main screen visible, no secondary screen or overlay, NavBarHeight 56 gives
            // a margin of (0,0,0,56), lifting the snackbar above the nav bar; if any condition
            // fails it drops to the bottom edge.
            if (MainScreenVisibility != Visibility.Visible || SecondaryScreenShown || OverlayShown)
            {
                Snackbar.Margin = new Thickness(0);
            }
            else
            {
                Snackbar.Margin = new Thickness(0, 0, 0, NavBarHeight);
            }
        }

        /// <summary>
        /// Called from ShowSnackbar while _syncObject is held; Monitor locks are re-entrant, so the
        /// nested lock does not deadlock. If A shows with B queued and C arrives, B's task
        /// completes unshown, C takes the slot, and Close cuts A short.
        /// </summary>
        private TaskCompletionSource<object> QueueSnackbar(string message, Button button)
        {
            var queuedTcs = new TaskCompletionSource<object>();

            lock (_syncObject)
            {
                QueuedSnackbar?.Item3.TrySetResult(null);
                QueuedSnackbar = Tuple.Create(message, button, queuedTcs);
            }

            Close();

            return queuedTcs;
        }

        private void ResetSnackbar()
        {
            Snackbar.Visibility = Visibility.Hidden;
            Snackbar.Button = null;
            Snackbar.Text = null;

            // A fresh transform parks the hidden snackbar one height below its place and drops the
            // animated value held by the old transform.
            var transform = new TranslateTransform(0, Snackbar.ActualHeight);
            Snackbar.RenderTransform = transform;
        }

        private async Task ShowSnackbar(string message, Button button = null)
        {
            await this.Resolve<IUiHelper>().DispatchAsync(async () =>
            {
                // The check and the claim happen under one lock, so two callers cannot both start
                // displaying.
                Task queuedSnackbarTask = null;
                lock (_syncObject)
                {
                    if (IsDisplayingSnackbar)
                    {
                        queuedSnackbarTask = QueueSnackbar(message, button).Task;
                    }
                    else
                    {
                        IsDisplayingSnackbar = true;
                    }
                }

                // A queued caller waits here until its entry has been shown and finished, or
                // replaced by a newer request.
                if (queuedSnackbarTask != null)
                {
                    await queuedSnackbarTask.ConfigureAwait(false);
                    return;
                }

                // ReSharper disable once RedundantNameQualifier
                var stopWaiter = new WelleRo.Threading.AsyncEventWaiter();
                try
                {
                    var delayTimeSpan = _autoDismissTimeSpan;

                    DisplayedSnackbarWaiter = stopWaiter;
                    if (button != null)
                    {
                        // A click signals the same waiter as Close, ending the display early.
                        button.Click += stopWaiter.RoutedSignalHandler;
                    }

                    Snackbar.Text = message;
                    Snackbar.Button = button;
                    Snackbar.Visibility = Visibility.Visible;
 
                    await AnimateCurrentSnackbarIn();
                    var autoDismissTask = Task.Delay(delayTimeSpan);

                    var buttonClickTask = stopWaiter.WaitAsync(Timeout.InfiniteTimeSpan, CancellationToken.None);

                    await Task.WhenAny(autoDismissTask, buttonClickTask);

                    await AnimateCurrentSnackbarOut();
                }
                finally
                {
                    // Runs even if an animation throws. The slot is released last, under the lock,
                    // so the queued entry can claim it.
                    if (button != null)
                    {
                        button.Click -= stopWaiter.RoutedSignalHandler;
                    }
                    DisplayedSnackbarWaiter = null;
                    ResetSnackbar();

                    lock (_syncObject)
                    {
                        IsDisplayingSnackbar = false;
                    }
                }
            }).ConfigureAwait(false);

            ShowQueuedSnackbar();
        }private void ShowQueuedSnackbar()
        {
            TaskCompletionSource<object> queuedTcs;
            string queuedMessage;
            Button queuedButton;

            lock (_syncObject)
            {
                var queuedSnackbarTuple = QueuedSnackbar;
                if (queuedSnackbarTuple == null)
                {
                    return;
                }
                
                // Taken and cleared inside the lock, so each queued request is started at most
                // once.
                QueuedSnackbar = null;

                queuedMessage = queuedSnackbarTuple.Item1;
                queuedButton = queuedSnackbarTuple.Item2;
                queuedTcs = queuedSnackbarTuple.Item3;
            }

        // Not awaited; when this display completes, the queued completion source is set, releasing
        // the caller waiting in ShowSnackbar.
        ShowSnackbar(queuedMessage, queuedButton)
            .ContinueWith(_t => queuedTcs?.TrySetResult(null));
    }

        public void Close()
        {
            try
            {
                // Ends the wait of the snackbar on screen so it slides out; with none displayed
                // the field is null and nothing happens. An ObjectDisposedException from the
                // signal is ignored.
                DisplayedSnackbarWaiter?.Signal();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public Task Show(string message)
        {
            return ShowSnackbar(message);
        }

        public async Task Show(string message, string buttonText, Action buttonAction)
        {
            var cts = new CancellationTokenSource();

            Button button = null;
            AsyncEventWaiter buttonClickWaiter = null;
            try
            {
                // A button is created only for non-empty text; without one the call acts like
                // Show(message) and never invokes buttonAction.
                if (!string.IsNullOrEmpty(buttonText))
                {
                    buttonClickWaiter = new AsyncEventWaiter();
                    button = new Button
                             {
                                 Content = buttonText
                             };

                    // Subscribed before ShowSnackbar adds its own handler, so one click both ends
                    // the display and completes the click wait here.
                    button.Click += buttonClickWaiter.RoutedSignalHandler;
                }

                var waitForClickTask = buttonClickWaiter?.WaitAsync(Timeout.InfiniteTimeSpan, cts.Token);
                var notificationTask = ShowSnackbar(message, button);

                // No button = notification not modal
                if (waitForClickTask == null)
                {
                    await notificationTask;
                    return;
                }

                // Wait for either the notification to timeout (auto close) or the button to be clicked, whichever comes first
                await Task.WhenAny(notificationTask, waitForClickTask);

                // If the snackbar finished first (auto-dismiss, Close, or replaced while queued),
                // the click wait is still pending and buttonAction is skipped.
                if (waitForClickTask.Status == TaskStatus.RanToCompletion)
                {
                    // Button clicked, call button action if it exists
                    buttonAction?.Invoke();

                    // The above might return immediately, so wait for notification task to complete
                    await notificationTask;
                }
            }
            finally
            {
                if (button != null && buttonClickWaiter != null)
                {
                    button.Click -= buttonClickWaiter.RoutedSignalHandler;
                }
                // Cancelling releases the pending click wait when no click happened; the using
                // block then disposes the source.
                using (cts)
                {
                    cts.Cancel();
                }
            }
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new UserControlAutomationPeer(this);
        }
    }
}
