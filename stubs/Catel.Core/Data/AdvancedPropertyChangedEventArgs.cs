// Stand-in for Catel.Core (not served by any registry): property change arguments carrying the old
// and new values.

using System.ComponentModel;

namespace Catel.Data
{
    public class AdvancedPropertyChangedEventArgs : PropertyChangedEventArgs
    {
        public AdvancedPropertyChangedEventArgs(object originalSender, object latestSender, string propertyName,
            object oldValue, object newValue)
            : base(propertyName)
        {
            OriginalSender = originalSender;
            LatestSender = latestSender;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OriginalSender { get; }

        public object LatestSender { get; }

        public object OldValue { get; }

        public object NewValue { get; }
    }
}
