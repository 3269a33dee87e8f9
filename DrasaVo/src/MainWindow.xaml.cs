/*
 * Sets up the application's main window: it localizes the UI, gives each screen layer a new view
 * model, and registers the layers and view models with the service locator so other code can
 * resolve them. After service initialization and a transition animation, it shows the walker modal
 * or the login layer. The window is capped to the work area of its current monitor, and that cap
 * is recomputed on load, on DPI-change messages, on display-setting changes, and on restore after
 * a change that arrived while minimized. The application icon follows the update service's
 * update-available flag.
 */
using System;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using Catel.IoC;
using WelleRo.Threading;
using WelleRo.Utilities;
using Log;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using DrasaVo.ViewModels;
using DrasaVo.ViewModels.Layers;
using DrasaVo.ViewModels.Overflow;
using DrasaVo.ViewModels.Onboarding;
using Point = System.Windows.Point;
using Application = System.Windows.Application;

namespace DrasaVo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Last icon URI applied. UpdateApplicationIcon compares against it so the bitmap is only
        /// rebuilt when the choice changes; it starts null, so the first call always sets the icon.
        /// </summary>
        private Uri _currentIconUri;

        /// <summary>
        /// Kept in a field because SystemEvents is a static event source, and OnClosed needs this
        /// same delegate instance to unsubscribe.
        /// </summary>
        private EventHandler _displaySettingsChangedHandler;
        /// <summary>
        /// Set when display settings change while the window is minimized, and consumed by the
        /// StateChanged handler the next time the window is not minimized.
        /// </summary>
        private bool _needsRemeasure;

        public MainWindow()
        {
            InitializeComponent();
            // Resolves the language service and the logger, so both must already be registered
            // when the window is constructed.
            Localize();
            
            // Fix window size for DPI
            // 1) Once the window is loaded, lock in max size:
            Loaded += (_, __) => ReapplyCapsAndRecomputeSize();

            // Recalculate when a monitor setting changes (resolution, orientation, DPI)
            _displaySettingsChangedHandler = (_, __) =>
            {
                // Don’t measure while minimized
                if (this.WindowState == WindowState.Minimized)
                {
                    _needsRemeasure = true;
                    return;
                }
                // DisplaySettingsChanged can be raised off the UI thread, so the resize is
                // marshalled onto the window's dispatcher before it touches window properties.
                this.Dispatcher.Invoke(ReapplyCapsAndRecomputeSize);
            };

            Microsoft.Win32.SystemEvents.DisplaySettingsChanged
                += _displaySettingsChangedHandler;

            // When the window is restored from minimized, re-measure once
            this.StateChanged += (_, __) =>
            {
                if (this.WindowState == WindowState.Minimized) return;
                if (!_needsRemeasure) return;

                _needsRemeasure = false;

                // Run on the next layout pass so the new style and bindings
                // have been fully applied.
                EventHandler handler = null;
                // One-shot handler that detaches itself first. Otherwise every later layout pass,
                // including the one the resize itself causes, would resize the window again.
                handler = (s, e) =>
                {
                    this.LayoutUpdated -= handler;
                    ReapplyCapsAndRecomputeSize();
                };
                this.LayoutUpdated += handler;

                // Nudge WPF to do that one layout pass
                this.InvalidateMeasure();
            };
            
            MainScreenViewModel mainScreenVm = new MainScreenViewModel();
            MainScreen.DataContext = mainScreenVm;

            OverflowMenuViewModel overflowMenuViewModel = new OverflowMenuViewModel();
            OverflowMenu.DataContext = overflowMenuViewModel;
            // The instance itself is registered, so anything resolving IOverflow gets the same
            // view model the menu is bound to.
            ServiceLocator.Default.RegisterInstance<IOverflow>(overflowMenuViewModel);

            SecondaryLayerViewModel secondaryLayerViewModel = new SecondaryLayerViewModel();
            SecondaryLayer.DataContext = secondaryLayerViewModel;
            ServiceLocator.Default.RegisterInstance<ISecondaryLayer>(secondaryLayerViewModel);
            // The screen, overlay and notification controls are registered directly as the
            // implementations, so services that resolve these interfaces drive the visible
            // controls.
            ServiceLocator.Default.RegisterInstance<IMainViewSwitcher>(MainScreen);
            ServiceLocator.Default.RegisterInstance<IOverlayLayer>(OverlayLayer);
            ServiceLocator.Default.RegisterInstance<INotificationLayer>(NotificationLayer);

            // ResolveOrDefault tolerates a missing update service. Without one, no change
            // notifications are wired and the icon stays on the default.
            var updateService = this.ResolveOrDefault<IUpdateService>();
            if (updateService != null)
            {
                updateService.PropertyChanged += MainWindow_PropertyChanged;
            }

            UpdateApplicationIcon();

            // ContinueWith runs whether the wait completes or faults. WaitForServicesReady already
            // swallows initialization timeouts and errors, so the login/walker decision still
            // happens.
            WaitForServicesReady().ContinueWith(sender =>
            {
                var accountService = this.Resolve<IAccountService>();
                var uiSettings     = this.Resolve<IUiSettings>();

                // Three outcomes: walker flag set and logged out shows the walker modal; logged
                // out otherwise shows the login layer; logged in clears the saved walker setting
                // and persists it.
                if (mainScreenVm.IsShowWalkerScreen && !accountService.IsLoggedIn)
                {
                    this.Resolve<IModalOverlayHelper>().ShowWalkerModal();
                    return;
                }

                if (!accountService.IsLoggedIn)
                    this.Resolve<ISecondaryLayer>().Show<ILoginViewModel>();
                else
                {
                    if (uiSettings != null)
                    {
                        uiSettings.ISShowWalkerScreen = false;
                        uiSettings.Save();
                    }
                }
            });
            
        }
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ((HwndSource)PresentationSource.FromVisual(this))
                .AddHook(WndProc);
        }
        protected override void OnClosed(EventArgs e)
        {
            // Unregister our display-settings handler so we don’t leak or run after close
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged
                -= _displaySettingsChangedHandler;

            base.OnClosed(e);
        }
        
        /// <summary>
        /// Sent by Windows when the window's DPI changes, e.g. after it is dragged to a monitor
        /// with a different scale.
        /// </summary>
        private const int WM_DPICHANGED = 0x02E0;   // WinUser.h
        private IntPtr WndProc(IntPtr hwnd, int msg,
            IntPtr wParam, IntPtr lParam,
            ref bool handled)
        {
            if (msg == WM_DPICHANGED)
            {
                // wait until the window has finished adjusting its own rect
                Dispatcher.BeginInvoke(new Action(ReapplyCapsAndRecomputeSize));
            }
            // Returns zero and leaves handled false, so WPF still processes every message,
            // including the DPI change, as usual.
            return IntPtr.Zero;
        }
        
        /// <summary>
        /// Caps MaxWidth/MaxHeight at the current monitor's work area in DIPs, then clamps the
        /// present size to those caps. Example: a 1920x1040 pixel work area at DpiScale 1.5 gives
        /// caps of 1280 x 693.33, so a window 1400 wide becomes 1280 wide.
        /// </summary>
        private void ReapplyCapsAndRecomputeSize()
        {
            //------------------------------------------------------------
            // 1) Targeted width/height = monitor work area in DIPs
            //------------------------------------------------------------
            var wi = new WindowInteropHelper(this);
            
            // Grab the work area:
            var work = System.Windows.Forms.Screen.FromHandle(wi.Handle).WorkingArea;

            var dpi = VisualTreeHelper.GetDpi(this);

            // convert the work area into DIPs
            MaxWidth  = work.Width  / dpi.DpiScaleX;
            MaxHeight = work.Height / dpi.DpiScaleY;
            
            //------------------------------------------------------------
            // 2) Clamp the current size, then restore size-to-content
            //------------------------------------------------------------
            var oldSize = SizeToContent;
            // Width and Height are written in Manual mode, and the previous mode is restored after
            // UpdateLayout, so content sizing resumes under the new caps.
            SizeToContent = SizeToContent.Manual;
            // clamp only the width to the screen size
            Width = Math.Min(ActualWidth  > 0 ? ActualWidth : Width,  MaxWidth);

            // only set explicit height if we actually know it
            Height = Math.Min(
                ActualHeight > 0
                    ? ActualHeight
                    : Height,   // fall back to existing height (could be NaN)
                MaxHeight);

            // Forces a synchronous layout at the clamped size before the sizing mode is restored.
            UpdateLayout();
            SizeToContent = oldSize;
        }

        private void Localize()
        {
            var cultureInfo = this.Resolve<Catel.Services.ILanguageService>().PreferredCulture;
            this.Resolve<ILogger>().Log(AlertLevels.None, $"Localizing UI for culture {cultureInfo.EnglishName}");

            var numberFormatInfo = cultureInfo.NumberFormat;
            // A culture's NumberFormat can be read-only, and writing to it would then throw, so
            // digit substitution is only set on a writable instance.
            if (!numberFormatInfo.IsReadOnly)
            {
                numberFormatInfo.DigitSubstitution = System.Globalization.DigitShapes.NativeNational;
            }

            Language = System.Windows.Markup.XmlLanguage.GetLanguage(cultureInfo.IetfLanguageTag);
            var desiredFlowDirection = cultureInfo.TextInfo.IsRightToLeft
                ? FlowDirection.RightToLeft
                : FlowDirection.LeftToRight;
            // FlowDirection is inherited, so setting it on the window mirrors the whole visual
            // tree below it for right-to-left cultures.
            SetFlowDirection(this, desiredFlowDirection);
        }

        private void MainWindow_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change on the update service re-checks the icon through
            // IUiHelper.Dispatch. UpdateApplicationIcon skips unchanged choices, so unrelated
            // properties cost only a comparison.
            this.Resolve<IUiHelper>().Dispatch(UpdateApplicationIcon);
        }

        private void UpdateApplicationIcon()
        {
            // The "== true" test treats both a missing service and a false flag as no update,
            // which selects the default icon.
            var uri = this.ResolveOrDefault<IUpdateService>()?.IsUpdateAvailable == true
                ? new Uri(@"pack://application:,,,/velnelor_app_icon_windows_notification.ico", UriKind.RelativeOrAbsolute)
                : new Uri(@"pack://application:,,,/velnelor_app_icon_windows.ico", UriKind.RelativeOrAbsolute); 

            if (!uri.Equals(_currentIconUri))
            {
                _currentIconUri = uri;
                this.Resolve<ILogger>().Log(AlertLevels.Info, $"{nameof(MainWindow)}: Setting icon to {_currentIconUri}");
                Icon = BitmapFrame.Create(_currentIconUri);
            }
        }

        private async Task WaitForServicesReady()
        {
            var logger = this.ResolveOrDefault<ILogger>();
            try
            {
                // A TimeoutException or any other failure from this wait is logged and swallowed,
                // so the transition animation below still plays.
                await this.Resolve<IServicesManager>()
                    .WaitForInitialization()
                    .WithTimeout(TimeSpan.FromMinutes(1));
            }
            catch (TimeoutException)
            {
                logger?.Log(AlertLevels.Warn, "Service initialization timed out - moving on with splash-screen transition");
            }
            catch (Exception e)
            {
                logger?.Log(AlertLevels.Warn, $"Unexpected error while waiting for services to initialize: {e}");
            }

            // FindResource throws if the key is missing. A resource that is not a Storyboard is
            // passed on as null.
            await this.Resolve<IAnimationHelper>().AnimateAsync(FindResource("MainWindowTransitionAnimation") as Storyboard);
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new WindowAutomationPeer(this);
        }

        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
			// Disposes the connection-details view model on every close, and the force-update one
			// only when the update service reports a forced update.
			this.Resolve<IModalOverlayHelper>().DisposeConnectionDetailsViewModel();
            var updateService = this.ResolveOrDefault<IUpdateService>();

            if (updateService != null && updateService.IsForceUpdateRequired)
                this.Resolve<IModalOverlayHelper>().DisposeForceAppUpdateViewModel();	
        }
    }
}
