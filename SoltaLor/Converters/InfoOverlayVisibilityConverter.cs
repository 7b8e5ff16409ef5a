using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;

namespace SoltaLor.Converters
{
    /// <summary>
    /// Returns true when the window width is below 1120 and the user's "collapsed"
    /// bool is false.
    /// </summary>
    public class InfoOverlayVisibilityConverter : IMultiValueConverter
    {
        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Indexes values directly, so fewer than two bound values throws rather than returning
            // false.
            if (values[0] is double width && values[1] is bool isCollapsed)
            {
                return width < 1120 && !isCollapsed;
            }
            return false;
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
