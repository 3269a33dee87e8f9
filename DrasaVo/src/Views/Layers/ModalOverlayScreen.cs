/*
 * Base content control for modal overlay screens: it gives itself a fixed size only in the
 * designer, and reports itself to UI automation as a generic framework element.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace DrasaVo.Views.Layers
{
    public class ModalOverlayScreen : ContentControl
    {
        public ModalOverlayScreen()
        {
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                Height = 821;
                Width = 393;
            }
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new FrameworkElementAutomationPeer(this);
        }
    }
}
