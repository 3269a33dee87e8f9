/*
 * Keeps a fixed set of modal and overlay screens, each wrapped in an OverlayState, and tracks
 * which one is the current screen. Callers pick a screen by its Overlays id or by a UI element
 * inside it; Show makes that screen visible on the UI thread, swaps it in as CurrentScreen and
 * then clears the previous one. The clear path collapses the old screen, completes any tasks
 * waiting in WaitForClose for it, and recomputes IsSomethingShown. CurrentScreen is read and
 * swapped under _currentScreenLockObject because the public methods can be called from any thread,
 * while visibility changes are sent through IUiHelper.Dispatch.
 */
using Catel.Collections;
using WelleRo.Threading;
using WelleRo.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using DrasaVo.Core.Interfaces;

namespace DrasaVo.Views.Layers
{
    using Overlays = DrasaVo.Core.Interfaces.Overlays;

    public partial class OverlayLayerView : IOverlayLayer
    {
        /// <summary>
        /// Builds one OverlayState per known screen and registers it in _overlays, pairing an
        /// Overlays id and an animation style with the named element from the markup. Each state is
        /// stored both in its dependency property and in the list; lookups by id or element only
        /// search the list, and for duplicate ids the first registered wins.
        /// </summary>
        public OverlayLayerView()
        {
            // Must run before the states are built, because it creates the named elements such as
            // ConfirmationModal that are passed in as each state's content; before this call they
            // are still null.
            InitializeComponent();

            ConfirmationModalState = new OverlayState(Overlays.ConfirmationModal, AnimationStyle.Modal, ConfirmationModal);
            _overlays.Add(ConfirmationModalState);

            EnterTrustedNetworkModalState = new OverlayState(Overlays.EnterTrustedNetwork, AnimationStyle.Modal, EnterTrustedNetworkModal);
            _overlays.Add(EnterTrustedNetworkModalState);

            SettingsChangeReconnectModalState = new OverlayState(Overlays.SettingsChangeReconnect, AnimationStyle.Modal, SettingsChangeReconnectModal);
            _overlays.Add(SettingsChangeReconnectModalState);

            TroubleShootConnectionFailureModalState = new OverlayState(Overlays.TroubleShootConnectionFailure, AnimationStyle.Modal, TroubleShootConnectionFailureModal);
            _overlays.Add(TroubleShootConnectionFailureModalState);

            TroubleShootConnectionStartModalState = new OverlayState(Overlays.TroubleShootConnectionStart, AnimationStyle.Modal, TroubleShootConnectionStartModal);
            _overlays.Add(TroubleShootConnectionStartModalState);

            TroubleShootConnectionSuccessModalState = new OverlayState(Overlays.TroubleShootConnectionSuccess, AnimationStyle.Modal, TroubleShootConnectionSuccessModal);
            _overlays.Add(TroubleShootConnectionSuccessModalState);

            TooltipModalState = new OverlayState(Overlays.Tooltip, AnimationStyle.Modal, TooltipModal);
            _overlays.Add(TooltipModalState);

            SortServersModalState = new OverlayState(Overlays.SortServers, AnimationStyle.Modal, SortServersModal);
            _overlays.Add(SortServersModalState);

            RegionsModalState = new OverlayState(Overlays.Regions, AnimationStyle.Modal, RegionsModal);
            _overlays.Add(RegionsModalState);

            VerifyAccountModalState = new OverlayState(Overlays.VerifyAccount, AnimationStyle.Modal, VerifyAccountModal);
            _overlays.Add(VerifyAccountModalState);

            TroubleShootConnectionProgressOverlayState = new OverlayState(Overlays.TroubleShootConnectionProgress, AnimationStyle.Overlay, TroubleShootConnectionProgressOverlay);
            _overlays.Add(TroubleShootConnectionProgressOverlayState);

            OptimizingMTUOverlayState = new OverlayState(Overlays.OptimizingMTU, AnimationStyle.Overlay, OptimizingMTUOverlay);
            _overlays.Add(OptimizingMTUOverlayState);

            ConnectingOverlayState = new OverlayState(Overlays.Connecting, AnimationStyle.Overlay, ConnectingOverlay);
            _overlays.Add(ConnectingOverlayState);

            DisconnectingOverlayState = new OverlayState(Overlays.Disconnecting, AnimationStyle.Overlay, DisconnectingOverlay);
            _overlays.Add(DisconnectingOverlayState);

            ReconnectingOverlayState = new OverlayState(Overlays.Reconnecting, AnimationStyle.Overlay, ReconnectingOverlay);
            _overlays.Add(ReconnectingOverlayState);

            SendingContactOverlayState = new OverlayState(Overlays.SendingContact, AnimationStyle.Overlay, SendingContactOverlay);
            _overlays.Add(SendingContactOverlayState);

            LoggingInOverlayState = new OverlayState(Overlays.LoggingIn, AnimationStyle.Overlay, LoggingInOverlay);
            _overlays.Add(LoggingInOverlayState);

            LogOutWhileConnectedPromptOverlayState = new OverlayState(Overlays.LogoutWhileConnected, AnimationStyle.Modal, LogoutWhileConnectedModal);
            _overlays.Add(LogOutWhileConnectedPromptOverlayState);

            ServiceRepairOverlayState = new OverlayState(Overlays.ServiceRepair, AnimationStyle.Overlay, ServiceRepairOverlay);
            _overlays.Add(ServiceRepairOverlayState);
            // CurrentScreen is still null here, so this starts IsSomethingShown at false.
            IsSomethingShown = CurrentScreen != null;
        }

        /// <summary>
        /// Dependency property wrapper; true while a current screen is set. It is only recomputed
        /// inside the private Clear(OverlayState), which Show also reaches when it replaces a
        /// screen.
        /// </summary>
        public bool IsSomethingShown
        {
            get { return (bool)GetValue(IsSomethingShownProperty); }
            set { SetValue(IsSomethingShownProperty, value); }
        }

        /// <summary>
        /// Clears only if the given element belongs to the current screen, using
        /// OverlayState.Matches, and returns whether it did. With no current screen the null check
        /// yields false and nothing is dispatched.
        /// </summary>
        public async Task<bool> Clear(FrameworkElement overlayContent)
        {
            var isCurrentScreen = CurrentScreen?.Matches(overlayContent) ?? false;
            if (isCurrentScreen)
            {
                await Clear().ConfigureAwait(false);
            }
            return isCurrentScreen;
        }

        /// <summary>
        /// Compares the id with the current screen under the lock so that the check and the start
        /// of the clear happen together. Clear() takes the same lock; this is allowed because the
        /// lock is reentrant on one thread and Clear() takes it before its first await, while this
        /// thread still holds it.
        /// </summary>
        public async Task<bool> Clear(Overlays overlay)
        {
            Task clearTask = null;
            lock (_currentScreenLockObject)
            {
                if (overlay == CurrentScreen?.Id)
                {
                    clearTask = Clear();
                }
            }
            // The clear task is awaited outside the lock, because awaiting inside a lock statement
            // is not allowed and would hold the lock across the UI dispatch.
            if (clearTask != null)
            {
                await clearTask.ConfigureAwait(false);
            }
            // True only when the id matched the current screen at the moment of the check.
            return clearTask != null;
        }

        /// <summary>
        /// Takes the current screen and sets CurrentScreen to null in one locked step, so when two
        /// clears race only one of them gets the screen; the other passes null on and only
        /// recomputes IsSomethingShown.
        /// </summary>
        public async Task Clear()
        {
            OverlayState screen;
            lock (_currentScreenLockObject)
            {
                screen = CurrentScreen;
                CurrentScreen = null;
            }
            await Clear(screen).ConfigureAwait(false);
        }

        /// <summary>
        /// Finds the first registered state whose content matches the element and shows it on the
        /// UI thread. Returns false without dispatching anything when no state matches.
        /// </summary>
        public async Task<bool> Show(FrameworkElement overlayContent)
        {
            var overlay = _overlays.FirstOrDefault(s => s.Matches(overlayContent));
            if (overlay == null)
            {
                return false;
            }

            var uiHelper = this.Resolve<IUiHelper>();
            await uiHelper.Dispatch(() => Show(overlay)).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// The lookup runs on the caller's thread, so an unregistered id throws
        /// NotImplementedException before anything is dispatched. A null dataContext leaves the
        /// content's current DataContext as it is.
        /// </summary>
        public async Task Show(Overlays overlay, object dataContext = null)
        {
            var overlayState = GetOverlayStateFor(overlay);

            var uiHelper = this.Resolve<IUiHelper>();
            await uiHelper.Dispatch(() =>
            {
                if (dataContext != null)
                {
                    overlayState.SetDataContext(dataContext);
                }

                Show(overlayState);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Completes when the given overlay is next cleared, not when it is shown. If the overlay
        /// is not showing at the time of the call, the task stays pending until a later show and
        /// clear, or until the timeout or token ends the wait.
        /// </summary>
        public async Task WaitForClose(Overlays overlay, TimeSpan? timeout = null, CancellationToken token = default(CancellationToken))
        {
            var overlayState = GetOverlayStateFor(overlay);

            var waiter = new TaskCompletionSource<object>();
            try
            {
                // Waiters are added here on the caller's thread, while AwakenWaiters runs on the
                // UI thread, so the list is guarded by a lock inside OverlayState.
                overlayState.AddWaiter(waiter);
                // With no timeout given, Timeout.InfiniteTimeSpan is passed, so only the token or
                // a clear of this overlay can end the wait.
                await waiter.Task.WithTimeout(timeout ?? Timeout.InfiniteTimeSpan, token);
            }
            finally
            {
                // Runs on timeout, cancellation or normal completion. After AwakenWaiters the list
                // has already been emptied, so in that case the removal finds nothing.
                overlayState.RemoveWaiter(waiter);
            }
        }

        /// <summary>
        /// Does the UI side of a clear on the dispatcher: hides the screen, releases its waiters
        /// and recomputes IsSomethingShown. A null screen is allowed and only recomputes the flag.
        /// </summary>
        private async Task Clear(OverlayState screen)
        {
            var uiHelper = this.Resolve<IUiHelper>();
            await uiHelper.Dispatch(() =>
            {
                // Waiters are woken only after the screen is collapsed, so code that resumes after
                // WaitForClose already sees it hidden.
                if (screen != null)
                {
                    screen.Visibility = Visibility.Collapsed;
                    screen.AwakenWaiters();
                }
                // Only resets CurrentScreen if it still points at this screen. When Show replaced
                // the screen, CurrentScreen already holds the new one and must stay set.
                lock (_currentScreenLockObject)
                {
                    if (screen == CurrentScreen)
                    {
                        CurrentScreen = null;
                    }
                }

                // Read after the lock is released; for example, after Show replaces A with B, B is
                // current here, so the flag is true.
                IsSomethingShown = CurrentScreen != null;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Must run on the UI thread, because it sets a dependency property; both public Show
        /// overloads call it inside Dispatch.
        /// </summary>
        private void Show(OverlayState overlay)
        {
            // The new screen is made visible before the old one is cleared, so there is no moment
            // in which neither one is visible.
            overlay.Visibility = Visibility.Visible;
            OverlayState oldOverlay;
            lock (_currentScreenLockObject)
            {
                oldOverlay = CurrentScreen;
                CurrentScreen = overlay;
            }
            // Showing the screen that is already current skips the clear, so it stays visible. If
            // nothing was current, oldOverlay is null and the clear call only updates
            // IsSomethingShown.
            if (oldOverlay != CurrentScreen)
            {
                // The returned task is not awaited, so Show returns without waiting for the old
                // screen to be collapsed.
                Clear(oldOverlay);
            }
        }

        /// <summary>
        /// The single current screen; null when nothing is shown. Writers hold
        /// _currentScreenLockObject.
        /// </summary>
        private OverlayState CurrentScreen { get; set; }
        /// <summary>
        /// Guards reads and swaps of CurrentScreen across the caller threads and the UI thread.
        /// </summary>
        private readonly object _currentScreenLockObject = new object();
        /// <summary>
        /// Registration order from the constructor; it decides which state wins when more than one
        /// could match an element or id.
        /// </summary>
        private readonly List<OverlayState> _overlays = new List<OverlayState>();      
    }

    public partial class OverlayLayerView
    {
        /// <summary>
        /// Stored on each OverlayState to mark it as a modal or an overlay; the markup
        /// registrations above choose one per screen.
        /// </summary>
        protected enum AnimationStyle
        {
            Modal,
            Overlay
        }

        /// <summary>
        /// Half a second.
        /// </summary>
        private static readonly TimeSpan ModalTransitionTime = TimeSpan.FromSeconds(0.5);

        /// <summary>
        /// Each screen's OverlayState is held in its own dependency property of the view, set once
        /// in the constructor and read through the private wrappers below.
        /// </summary>
        public static readonly DependencyProperty LoggingInOverlayStateProperty = DependencyProperty.Register(
            "LoggingInOverlayState", typeof(OverlayState), typeof(OverlayLayerView), new PropertyMetadata(default(OverlayState)));

        public static readonly DependencyProperty SendingContactOverlayStateProperty = DependencyProperty.Register(
            "SendingContactOverlayState", typeof (OverlayState), typeof (OverlayLayerView), new PropertyMetadata(default(OverlayState)));

        public static readonly DependencyProperty ReconnectingOverlayStateProperty = DependencyProperty.Register(
            "ReconnectingOverlayState", typeof (OverlayState), typeof (OverlayLayerView), new PropertyMetadata(default(OverlayState)));

        public static readonly DependencyProperty DisconnectingOverlayStateProperty = DependencyProperty.Register(
            "DisconnectingOverlayState", typeof (OverlayState), typeof (OverlayLayerView), new PropertyMetadata(default(OverlayState)));

        public static readonly DependencyProperty ConnectingOverlayStateProperty = DependencyProperty.Register(
            "ConnectingOverlayState", typeof(OverlayState), typeof(OverlayLayerView), new PropertyMetadata(default(OverlayState)));

        public static readonly DependencyProperty OptimizingMTUOverlayStateProperty = DependencyProperty.Register(
            "OptimizingMTUOverlayState", typeof(OverlayState), typeof(OverlayLayerView), new PropertyMetadata(default(OverlayState)));

        public static readonly DependencyProperty SettingsChangeReconnectModalStateProperty = DependencyProperty.Register(
            "SettingsChangeReconnectModalState", typeof(OverlayState), typeof(OverlayLayerView), new PropertyMetadata(default(OverlayState)));

        public static readonly DependencyProperty VerifyAccountModalStateProperty = DependencyProperty.Register(
            "VerifyAccountModalState", typeof(OverlayState), typeof(OverlayLayerView), new PropertyMetadata(default(OverlayState)));

        public static readonly DependencyProperty SortServersModalStateProperty = DependencyProperty.Register(
            "SortServersModalState", typeof(OverlayState), typeof(OverlayLayerView), new PropertyMetadata(default(OverlayState)));

        public static readonly DependencyProperty RegionsModalStateProperty = DependencyProperty.Register(
            "RegionsModalState", typeof(OverlayState), typeof(OverlayLayerView), new PropertyMetadata(default(OverlayState)));

        public static readonly DependencyProperty TooltipModalStateProperty = DependencyProperty.Register(
            "TooltipModalState", typeof(OverlayState), typeof(OverlayLayerView), new PropertyMetadata(default(OverlayState)));

        public static readonly DependencyProperty TroubleShootConnectionProgressOverlayStateProperty = DependencyProperty.Register(
            "TroubleShootConnectionProgressOverlayState", typeof (OverlayState), typeof (OverlayLayerView),
            new PropertyMetadata(default(OverlayState)));

        public static readonly DependencyProperty TroubleShootConnectionSuccessModalStateProperty = DependencyProperty.Register(
            "TroubleShootConnectionSuccessModalState", typeof (OverlayState), typeof (OverlayLayerView), new PropertyMetadata(default(OverlayState)));

        public static readonly DependencyProperty TroubleShootConnectionStartModalStateProperty = DependencyProperty.Register(
            "TroubleShootConnectionStartModalState", typeof (OverlayState), typeof (OverlayLayerView), new PropertyMetadata(default(OverlayState)));

        public static readonly DependencyProperty TroubleShootConnectionFailureModalStateProperty = DependencyProperty.Register(
            "TroubleShootConnectionFailureModalState", typeof (OverlayState), typeof (OverlayLayerView), new PropertyMetadata(default(OverlayState)));

        public static readonly DependencyProperty EnterTrustedNetworkModalStateProperty = DependencyProperty.Register(
            "EnterTrustedNetworkModalState", typeof (OverlayState), typeof (OverlayLayerView), new PropertyMetadata(default(OverlayState)));

        public static readonly DependencyProperty ConfirmationModalStateProperty = DependencyProperty.Register(
            "ConfirmationModalState", typeof (OverlayState), typeof (OverlayLayerView), new PropertyMetadata(default(OverlayState)));

        public static readonly DependencyProperty ServiceRepairOverlayStateProperty = DependencyProperty.Register(
            "ServiceRepairOverlayState", typeof (OverlayState), typeof (OverlayLayerView), new PropertyMetadata(default(OverlayState)));

        public static readonly DependencyProperty LogOutWhileConnectedPromptOverlayStateProperty = DependencyProperty.Register(
            "LogOutWhileConnectedPromptOverlayState", typeof (OverlayState), typeof (OverlayLayerView), new PropertyMetadata(default(OverlayState)));

        /// <summary>
        /// Backs IsSomethingShown; the default of false matches the startup state with no current
        /// screen.
        /// </summary>
        public static readonly DependencyProperty IsSomethingShownProperty = DependencyProperty.Register(
            "IsSomethingShown", typeof (bool), typeof (OverlayLayerView), new PropertyMetadata(default(bool)));

        private OverlayState LoggingInOverlayState
        {
            get { return (OverlayState) GetValue(LoggingInOverlayStateProperty); }
            set { SetValue(LoggingInOverlayStateProperty, value); }
        }

        private OverlayState SendingContactOverlayState
        {
            get { return (OverlayState) GetValue(SendingContactOverlayStateProperty); }
            set { SetValue(SendingContactOverlayStateProperty, value); }
        }

        private OverlayState ReconnectingOverlayState
        {
            get { return (OverlayState) GetValue(ReconnectingOverlayStateProperty); }
            set { SetValue(ReconnectingOverlayStateProperty, value); }
        }

        private OverlayState DisconnectingOverlayState
        {
            get { return (OverlayState) GetValue(DisconnectingOverlayStateProperty); }
            set { SetValue(DisconnectingOverlayStateProperty, value); }
        }
        private OverlayState ConnectingOverlayState
        {
            get { return (OverlayState)GetValue(ConnectingOverlayStateProperty); }
            set { SetValue(ConnectingOverlayStateProperty, value); }
        }
        private OverlayState OptimizingMTUOverlayState
        {
            get { return (OverlayState)GetValue(OptimizingMTUOverlayStateProperty); }
            set { SetValue(OptimizingMTUOverlayStateProperty, value); }
        }
        private OverlayState SettingsChangeReconnectModalState
        {
            get { return (OverlayState)GetValue(SettingsChangeReconnectModalStateProperty); }
            set { SetValue(SettingsChangeReconnectModalStateProperty, value); }
        }

        private OverlayState VerifyAccountModalState
        {
            get { return (OverlayState)GetValue(VerifyAccountModalStateProperty); }
            set { SetValue(VerifyAccountModalStateProperty, value); }
        }

        private OverlayState SortServersModalState
        {
            get { return (OverlayState)GetValue(SortServersModalStateProperty); }
            set { SetValue(SortServersModalStateProperty, value); }
        }

        private OverlayState RegionsModalState
        {
            get { return (OverlayState)GetValue(RegionsModalStateProperty); }
            set { SetValue(RegionsModalStateProperty, value); }
        }

        private OverlayState TooltipModalState
        {
            get { return (OverlayState)GetValue(TooltipModalStateProperty); }
            set { SetValue(TooltipModalStateProperty, value); }
        }

        private OverlayState TroubleShootConnectionProgressOverlayState
        {
            get { return (OverlayState) GetValue(TroubleShootConnectionProgressOverlayStateProperty); }
            set { SetValue(TroubleShootConnectionProgressOverlayStateProperty, value); }
        }

        private OverlayState TroubleShootConnectionSuccessModalState
        {
            get { return (OverlayState) GetValue(TroubleShootConnectionSuccessModalStateProperty); }
            set { SetValue(TroubleShootConnectionSuccessModalStateProperty, value); }
        }

        private OverlayState TroubleShootConnectionStartModalState
        {
            get { return (OverlayState) GetValue(TroubleShootConnectionStartModalStateProperty); }
            set { SetValue(TroubleShootConnectionStartModalStateProperty, value); }
        }

        private OverlayState TroubleShootConnectionFailureModalState
        {
            get { return (OverlayState) GetValue(TroubleShootConnectionFailureModalStateProperty); }
            set { SetValue(TroubleShootConnectionFailureModalStateProperty, value); }
        }

        private OverlayState EnterTrustedNetworkModalState
        {
            get { return (OverlayState) GetValue(EnterTrustedNetworkModalStateProperty); }
            set { SetValue(EnterTrustedNetworkModalStateProperty, value); }
        }

        private OverlayState ConfirmationModalState
        {
            get { return (OverlayState) GetValue(ConfirmationModalStateProperty); }
            set { SetValue(ConfirmationModalStateProperty, value); }
        }

        private OverlayState ServiceRepairOverlayState
        {
            get { return (OverlayState) GetValue(ServiceRepairOverlayStateProperty); }
            set { SetValue(ServiceRepairOverlayStateProperty, value); }
        }
        
        private OverlayState LogOutWhileConnectedPromptOverlayState
        {
            get { return (OverlayState)GetValue(LogOutWhileConnectedPromptOverlayStateProperty); }
            set { SetValue(LogOutWhileConnectedPromptOverlayStateProperty, value); }
        }

        /// <summary>
        /// Exposes this view to UI Automation clients as a user control peer.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new UserControlAutomationPeer(this);
        }

        /// <summary>
        /// Per-screen record: its id, animation style, content element, visibility, transform and
        /// the tasks waiting for it to close. It derives from DependencyObject, so Visibility and
        /// RenderTransform are dependency properties, and it must be created and changed on the
        /// thread that owns it.
        /// </summary>
        protected class OverlayState : DependencyObject
        {
            public static readonly DependencyProperty RenderTransformProperty = DependencyProperty.Register(
                "RenderTransform", typeof (Transform), typeof (OverlayState), new PropertyMetadata(default(Transform)));

            /// <summary>
            /// Defaults to Collapsed, so every screen starts hidden until Show sets it to Visible.
            /// </summary>
            public static readonly DependencyProperty VisibilityProperty = DependencyProperty.Register(
                "Visibility", typeof (Visibility), typeof (OverlayState), new PropertyMetadata(Visibility.Collapsed));

            public OverlayState(Overlays id, AnimationStyle animation, FrameworkElement content)
            {
                Id = id;
                AnimationStyle = animation;
                Content = content;
                // The list object is created once and never replaced, and it also serves as the
                // lock for every waiter operation.
                Waiters = new List<TaskCompletionSource<object>>();
            }

            public AnimationStyle AnimationStyle { get; private set; }
            public Overlays Id { get; private set; }
            private FrameworkElement Content { get; set; }
            private IList<TaskCompletionSource<object>> Waiters { get; set; }

            public Visibility Visibility
            {
                get { return (Visibility) GetValue(VisibilityProperty); }
                set { SetValue(VisibilityProperty, value); }
            }

            public Transform RenderTransform
            {
                get { return (Transform) GetValue(RenderTransformProperty); }
                set { SetValue(RenderTransformProperty, value); }
            }
            /// <summary>
            /// Called from WaitForClose on the caller's thread. The same waiter may be added more
            /// than once, and RemoveWaiter then drops every copy.
            /// </summary>
            public void AddWaiter(TaskCompletionSource<object> waiter)
            {
                lock (Waiters)
                {
                    Waiters.Add(waiter);
                }
            }

            /// <summary>
            /// Copies and empties the list under the lock, then completes the copies outside it, so
            /// code resuming from a waiter cannot deadlock on or change the list while it is being
            /// walked.
            /// </summary>
            public void AwakenWaiters()
            {
                List<TaskCompletionSource<object>> waiters;
                lock (Waiters)
                {
                    waiters = Waiters.ToList();
                    Waiters.Clear();
                }
                waiters.ForEach(w =>
                {
                    // TrySetResult rather than SetResult, so a waiter that is already completed is
                    // skipped instead of throwing.
                    w.TrySetResult(null);
                });
            }

            /// <summary>
            /// Removes every occurrence of the waiter. For example, with the list [a, b, a],
            /// removing a deletes index 0, steps i back to -1 and then 0 (now b), and deletes the a
            /// at index 1, leaving [b].
            /// </summary>
            public void RemoveWaiter(TaskCompletionSource<object> waiter)
            {
                var waiters = Waiters;
                lock (waiters)
                {
                    for (int i = 0; i < waiters.Count; i++)
                    {
                        if (waiter == waiters[i])
                        {
                            waiters.RemoveAt(i);
                            // Steps back so the element that moved into slot i is also checked.
                            i--;
                        }
                    }
                }
            }

            /// <summary>
            /// Matches when the element is the content itself, its visual child or its visual
            /// grandchild; deeper descendants do not match. For example, a TextBlock inside a Grid
            /// that is the content's child matches through its grandparent.
            /// </summary>
            public bool Matches(FrameworkElement element)
            {
                var parent = VisualTreeHelper.GetParent(element);
                if (parent == null)
                {
                    // An element with no visual parent can only match a state whose content is
                    // null.
                    return Content == null;
                }

                var grandParent = VisualTreeHelper.GetParent(parent);
                return (Content == element || Content == parent || Content == grandParent);
            }

            /// <summary>
            /// Sets the content element's DataContext, which WPF passes down to its children unless
            /// they set their own.
            /// </summary>
            public void SetDataContext(object dataContext)
            {
                Content.DataContext = dataContext;
            }
        }

        /// <summary>
        /// Returns the first registered state with the id, or throws NotImplementedException naming
        /// the id when none is registered. Both Show(Overlays, object) and WaitForClose rely on
        /// this throw to reject an unknown id.
        /// </summary>
        private OverlayState GetOverlayStateFor(Overlays overlay)
        {
            var overlayState = _overlays.FirstOrDefault(s => s.Id == overlay);
            if (overlayState == null)
            {
                throw new NotImplementedException(
                    $"The modal or overlay {overlay} has not been registered with the OverlayLayer.");
            }

            return overlayState;
        } 
    }
}
