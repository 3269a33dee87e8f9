/*
 * Holds the state of a confirmation dialog as Catel-registered properties, so a bound view is
 * notified when they change. The constructor fills in the localized all-caps Cancel and Confirm
 * labels and shows the cancel button. The heading and message start as empty strings. Confirmed is
 * never set here, so it stays false until a caller or view sets it.
 */
using DrasaVo.Localization;

namespace DrasaVo.ViewModels
{
    public class ConfirmationModalViewModel : FenlatecViewModel
    {
        /// <summary>
        /// The defaults only cover the common case. A caller can replace the labels, hide the
        /// cancel button or set the texts after construction, and bindings pick up the change.
        /// </summary>
        public ConfirmationModalViewModel()
        {
            CancelButtonLabel = Resources.Cancel_AllCaps;
            ConfirmButtonLabel = Resources.Confirm_AllCaps;
            HasCancelButton = true;
            HeadingText = "";
            MessageText = "";
        }

        /// <summary>
        /// The labels and texts are typed as object rather than string, so a caller may assign any
        /// value a view can render, not only text.
        /// </summary>
        public object CancelButtonLabel { get { return GetValue<object>(CancelButtonLabelProperty); } set { SetValue(CancelButtonLabelProperty, value); } }
        public static Catel.Data.PropertyData CancelButtonLabelProperty = RegisterProperty("CancelButtonLabel", typeof(object));

        public object ConfirmButtonLabel { get { return GetValue<object>(ConfirmButtonLabelProperty); } set { SetValue(ConfirmButtonLabelProperty, value); } }
        public static Catel.Data.PropertyData ConfirmButtonLabelProperty = RegisterProperty("ConfirmButtonLabel", typeof(object));

        /// <summary>
        /// This is the dialog's result flag, and it defaults to false. Callers read it after the
        /// dialog closes to see whether the user confirmed.
        /// </summary>
        public bool Confirmed { get { return GetValue<bool>(ConfirmedProperty); } set { SetValue(ConfirmedProperty, value); } }
        public static Catel.Data.PropertyData ConfirmedProperty = RegisterProperty("Confirmed", typeof(bool));

        public bool HasCancelButton { get { return GetValue<bool>(HasCancelButtonProperty); } set { SetValue(HasCancelButtonProperty, value); } }
        public static Catel.Data.PropertyData HasCancelButtonProperty = RegisterProperty("HasCancelButton", typeof(bool));

        public object HeadingText { get { return GetValue<object>(HeadingTextProperty); } set { SetValue(HeadingTextProperty, value); } }
        public static Catel.Data.PropertyData HeadingTextProperty = RegisterProperty("HeadingText", typeof(object));

        public object MessageText { get { return GetValue<object>(MessageTextProperty); } set { SetValue(MessageTextProperty, value); } }
        public static Catel.Data.PropertyData MessageTextProperty = RegisterProperty("MessageText", typeof(object));
    }
}
