using Avalonia.Data.Converters;
using Avalonia;
using Avalonia.Media;
using System;
using System.Globalization;

namespace SoltaLor.Converters
{
    /// <summary>
    /// A translucent white highlight for the active state; anything else is transparent.
    /// </summary>
    public class ButtonBackgroundConverter : IValueConverter
    {
        /// <summary>
        /// One brush is shared by every binding.
        /// </summary>
        private static readonly IBrush ActiveBrush = new SolidColorBrush(Color.Parse("#33FFFFFF"));

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is bool active && active ? ActiveBrush : Brushes.Transparent;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
