using Avalonia.Data.Converters;
using SoltaLor.Services;
using System;
using System.Globalization;

namespace SoltaLor.Converters
{
    /// <summary>
    /// Shows a server date in the machine's regional short date and time format.
    /// </summary>
    public class DateFormatConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => RegionalDateFormat.FormatServerDate(value?.ToString());

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
