/*
 * A content control that holds one feature screen's chrome as dependency properties: a back
 * command and its parameter, a title, a description, an icon and an element pinned to the bottom,
 * each defaulting to null. No logic in the class reads these values. They wait on the control for
 * its template, or for code that reads them through the wrappers. The control also shows itself to
 * UI automation through a framework-element peer.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;

namespace DrasaVo.Views.Layers
{
    public class FeatureScreen : ContentControl
    {
        /// <summary>
        /// Typed ICommand with a null default, so a screen with no back action leaves it unset;
        /// nothing in this class executes it.
        /// </summary>
        public static readonly DependencyProperty BackCommandProperty =
            DependencyProperty.Register("BackCommand", typeof(ICommand), typeof(FeatureScreen), new PropertyMetadata(null));

        public static readonly DependencyProperty BackCommandParameterProperty =
            DependencyProperty.Register("BackCommandParameter", typeof(object), typeof(FeatureScreen), new PropertyMetadata(null));

        /// <summary>
        /// Typed UIElement rather than object, so only visual elements can be assigned and the
        /// getter's cast holds for any stored value.
        /// </summary>
        public static readonly DependencyProperty BottomPinnedContentProperty =
            DependencyProperty.Register("BottomPinnedContent", typeof(UIElement), typeof(FeatureScreen), new PropertyMetadata(null));

        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register("Description", typeof(string), typeof(FeatureScreen), new PropertyMetadata(null));

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(UIElement), typeof(FeatureScreen), new PropertyMetadata(null));

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(FeatureScreen), new PropertyMetadata(null));

        /// <summary>
        /// Each wrapper here only forwards to GetValue and SetValue; bindings, styles and XAML set
        /// the property directly without calling these setters, so logic added here would be
        /// skipped.
        /// </summary>
        public ICommand BackCommand
        {
            get { return (ICommand) GetValue(BackCommandProperty); }
            set { SetValue(BackCommandProperty, value); }
        }

        public object BackCommandParameter
        {
            get { return GetValue(BackCommandParameterProperty); }
            set { SetValue(BackCommandParameterProperty, value); }
        }

        public UIElement BottomPinnedContent
        {
            get { return (UIElement) GetValue(BottomPinnedContentProperty); }
            set { SetValue(BottomPinnedContentProperty, value); }
        }

        public string Description
        {
            get { return (string) GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        public UIElement Icon
        {
            get { return (UIElement) GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public string Title
        {
            get { return (string) GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        {
            return new System.Windows.Automation.Peers.FrameworkElementAutomationPeer(this);
        }
    }
}
