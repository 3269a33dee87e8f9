/*
 * Templated control that holds a nullable latency and a latency category for its template to show.
 * Both are dependency properties, so they can be bound, styled and animated.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace DrasaVo.Views.Servers
{
    public class LatencyControl : Control
    {
        #region Static Fields

        /// <summary>
        /// Registered without metadata, so the default is null, meaning no latency value.
        /// </summary>
        public static readonly DependencyProperty LatencyProperty = DependencyProperty.Register("Latency", typeof(TimeSpan?), typeof(LatencyControl));
        /// <summary>
        /// Defaults to Unset until a binding or setter assigns a category.
        /// </summary>
        public static readonly DependencyProperty LatencyTypeProperty = DependencyProperty.Register("LatencyType", typeof(LatencyType), typeof(LatencyControl), new PropertyMetadata(LatencyType.Unset));

        #endregion

        #region Properties

        public TimeSpan? Latency
        {
            get => (TimeSpan?) GetValue(LatencyProperty);
            set => SetValue(LatencyProperty, value);
        }

        public LatencyType LatencyType
        {
            get => (LatencyType) GetValue(LatencyTypeProperty);
            set => SetValue(LatencyTypeProperty, value);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Supplies a generic framework-element peer so UI Automation clients can see the control.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new FrameworkElementAutomationPeer(this);
        }

        #endregion
    }
}
