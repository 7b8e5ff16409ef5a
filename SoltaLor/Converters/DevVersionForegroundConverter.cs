/*
 * Picks the text brush for a version label. Only a boxed true gets the highlight brush; false,
 * null and any non-bool value get the normal brush. Both brushes are created once and shared by
 * every conversion.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace SoltaLor.Converters
{
    public class DevVersionForegroundConverter : IValueConverter
    {
        private static readonly IBrush NormalBrush = new SolidColorBrush(Color.Parse("#C8C0B2"));
        private static readonly IBrush DevVersionHigherBrush = new SolidColorBrush(Color.Parse("#DBA19A"));

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool isDevHigher && isDevHigher)
            {
                return DevVersionHigherBrush;
            }
            return NormalBrush;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
