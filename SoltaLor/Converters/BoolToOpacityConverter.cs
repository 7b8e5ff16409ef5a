using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace SoltaLor.Converters
{
    /// <summary>
    /// True gives full opacity and false none, so an opacity transition can fade an element in and
    /// out.
    /// </summary>
    public class BoolToOpacityConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is true ? 1d : 0d;

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is double opacity && opacity > 0;
    }
}
