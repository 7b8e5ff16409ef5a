using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace SoltaLor.Converters
{
    /// <summary>
    /// Negates a bool both ways; anything that is not a bool counts as false, so it turns into true.
    /// </summary>
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => !(value is bool flag && flag);

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => !(value is bool flag && flag);
    }
}
