using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GarleRio.Controls
{
    /// <summary>
    /// Turns a resource key, such as a menu item's IconKey, into the application resource of that name.
    /// </summary>
    public class ResourceKeyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value == null ? null : Application.Current.TryFindResource(value);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
