/*
 * Templated server-list control whose sort order is kept in the Sort dependency property. When a
 * template is applied, it finds the PART_SortControl button and hooks its Click. A click opens the
 * sort-servers overlay with a view model seeded from the current Sort. It waits for the overlay to
 * close, then copies the chosen sort back unless the model was marked canceled. The button
 * reference is kept so that a later template swap unhooks the old button.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WelleRo.Utilities;
using DrasaVo.Core.Interfaces;
using DrasaVo.Enums.Servers;
using DrasaVo.ViewModels.Servers;

namespace DrasaVo.Views.Servers
{
    [TemplatePart(Name = SortControlTemplatePartName, Type = typeof(ButtonBase))]
    public class ServersScreen : Control
    {
        #region Constants
        public const string SortControlTemplatePartName = "PART_SortControl";
        #endregion

        #region Static Fields
        public static readonly DependencyProperty SortProperty = DependencyProperty.Register(nameof(Sort), typeof(ServerSort), typeof(ServersScreen),
            new PropertyMetadata(ServerSort.Alphabetical));
        #endregion

        #region Fields
        private ButtonBase _currentSortControl;
        #endregion
        
        #region Properties
        public ServerSort Sort
        {
            get => (ServerSort)GetValue(SortProperty);
            set => SetValue(SortProperty, value);
        }
        
        private ButtonBase CurrentSortControl
        {
            get => _currentSortControl;
            // Hooks the new button before unhooking the old one. The reference check stops a
            // reapplied template with the same button from subscribing twice.
            set
            {
                if(ReferenceEquals(_currentSortControl, value)) return;
                
                if(value != null)
                {
                    value.Click += HandleSortControlClick;
                }

                if(_currentSortControl != null)
                {
                    _currentSortControl.Click -= HandleSortControlClick;
                }

                _currentSortControl = value;
            }
        }
        #endregion
        
        #region Methods
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // This is null when there is no template, or the part is missing or not a ButtonBase;
            // that also detaches any earlier button.
            CurrentSortControl = Template?.FindName(SortControlTemplatePartName, this) as ButtonBase;
        }

        private async void HandleSortControlClick(object sender, RoutedEventArgs e)
        {
            var sortModalViewModel = new SortServersModalViewModel
            {
                Canceled = false,
                Sort = Sort
            };
            
            var overlay = Core.Interfaces.Overlays.SortServers;
            // Without a resolvable overlay service, the click does nothing.
            var overlayService = this.ResolveOrDefault<IOverlayLayer>();
            if(overlayService == null)
            {
                return;
            }

            await overlayService.Show(overlay, sortModalViewModel);
            
            await overlayService.WaitForClose(overlay);

            // Canceled starts false, so Sort is updated unless the overlay sets it to true.
            if(!sortModalViewModel.Canceled)
            {
                Sort = sortModalViewModel.Sort;
            }
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new FrameworkElementAutomationPeer(this);
        }
        #endregion
    }
}
