/*
 * Lookless control for one server entry. It has no logic of its own; it exposes bindable
 * dependency properties for a template to display, plus its own automation peer type.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using WelleRo.Utilities;
using CybeDex.Enums;

namespace DrasaVo.Views.Servers
{
    public class ServerView : System.Windows.Controls.Control
    {
        /// <summary>
        /// Registered without metadata, so the command is null until one is bound.
        /// </summary>
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(ServerView));

        public static readonly DependencyProperty FlagProperty =
            DependencyProperty.Register("Flag", typeof(UIElement), typeof(ServerView));

        /// <summary>
        /// Defaults to false, as does IsSelected below, so an entry starts unfavourited and
        /// unselected unless bound.
        /// </summary>
        public static readonly DependencyProperty IsFavoritedProperty =
            DependencyProperty.Register("IsFavorited", typeof(bool), typeof(ServerView), new PropertyMetadata(false));

        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(ServerView), new PropertyMetadata(false));

        /// <summary>
        /// Nullable with no metadata, so the default is null, which is distinct from any measured
        /// TimeSpan, including zero.
        /// </summary>
        public static readonly DependencyProperty LatencyProperty =
            DependencyProperty.Register("Latency", typeof(TimeSpan?), typeof(ServerView));

        /// <summary>
        /// Defaults explicitly to LatencyType.Unset instead of relying on the type's default value.
        /// </summary>
        public static readonly DependencyProperty LatencyTypeProperty =
            DependencyProperty.Register("LatencyType", typeof(LatencyType), typeof(ServerView),
                new PropertyMetadata(LatencyType.Unset));

        public static readonly DependencyProperty LocationDescriptionProperty =
            DependencyProperty.Register("LocationDescription", typeof(string), typeof(ServerView));

        /// <summary>
        /// Registered without metadata, so an unbound Status reads as default(HealthStatus).
        /// </summary>
        public static readonly DependencyProperty StatusProperty =
            DependencyProperty.Register("Status", typeof(HealthStatus), typeof(ServerView));

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public HealthStatus Status
        {
            get => (HealthStatus)GetValue(StatusProperty);
            set => SetValue(StatusProperty, value);
        }

        public UIElement Flag
        {
            get => (UIElement)GetValue(FlagProperty);
            set => SetValue(FlagProperty, value);
        }

        public bool IsFavorited
        {
            get => (bool)GetValue(IsFavoritedProperty);
            set => SetValue(IsFavoritedProperty, value);
        }

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public TimeSpan? Latency
        {
            get => (TimeSpan?)GetValue(LatencyProperty);
            set => SetValue(LatencyProperty, value);
        }

        public LatencyType LatencyType
        {
            get => (LatencyType)GetValue(LatencyTypeProperty);
            set => SetValue(LatencyTypeProperty, value);
        }

        public string LocationDescription
        {
            get => (string)GetValue(LocationDescriptionProperty);
            set => SetValue(LocationDescriptionProperty, value);
        }

        /// <summary>
        /// Returns ServerViewAutomationPeer, so UI automation sees this element through its own
        /// peer type.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new ServerViewAutomationPeer(this);
        }
    }

    /// <summary>
    /// Adds no overrides, so all automation behaviour comes from FrameworkElementAutomationPeer;
    /// the constructor only passes the owner on.
    /// </summary>
    public class ServerViewAutomationPeer : FrameworkElementAutomationPeer
    {
        #region constructors

        /// <summary>
        /// Initializes a new instance of the ServerViewAutomationPeer class.
        /// </summary>
        /// <param name="owner">Element associated with this automation peer.</param>
        public ServerViewAutomationPeer(ServerView owner) : base(owner)
        {
        }

        #endregion
    }
}
