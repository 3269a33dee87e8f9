/*
 * A lookless control that exposes a nullable HealthStatus as a dependency property so templates
 * and bindings can show a server's health. Null, the default, means no status is set.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using CybeDex.Enums;

namespace DrasaVo.Views.Servers
{
    public class StatusControl : Control
    {
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register("Status", typeof(HealthStatus?), typeof(StatusControl), new PropertyMetadata(null));

        public HealthStatus? Status
        {
            get => (HealthStatus?) GetValue(StatusProperty);
            set => SetValue(StatusProperty, value);
        }

        /// <summary>
        /// Supplies a framework-element automation peer so UI automation can see the control.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new FrameworkElementAutomationPeer(this);
        }
    }
}
