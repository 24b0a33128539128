using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SyncView
{
    /// <summary>
    /// Shows an element while a state equals the ConverterParameter ("Match", "ShowPinCode", ...;
    /// several states separated by '|'); otherwise collapses it.
    /// </summary>
    public class StateVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || parameter == null)
                return Visibility.Collapsed;
            foreach (string state in parameter.ToString().Split('|'))
            {
                if (Enum.IsDefined(value.GetType(), state) && Equals(Enum.Parse(value.GetType(), state), value))
                    return Visibility.Visible;
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
