using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using DrasaVo.ViewModels.Alerts;

namespace DrasaVo.Views.Connection
{
    /// <summary>
    /// Shows the connection screen's system alert (the first value) only while there is one, an
    /// alert with text, and its id is not among the dismissed ids (the second value, comma
    /// separated, as ConnectionViewModel.DismissedAlerts holds them).
    /// </summary>
    public class UndismissedAlertVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var alert = values[0] as ISystemAlertViewModel;
            var dismissedIds = (values[1] as string ?? string.Empty).Split(',').Select(id => id.Trim());
            return alert == null || string.IsNullOrEmpty(alert.Text) || dismissedIds.Contains(alert.Id.ToString())
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
