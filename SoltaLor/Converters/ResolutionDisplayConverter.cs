using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace SoltaLor.Converters
{
    /// <summary>
    /// Bidirectional converter between the canonical persisted history string
    /// "Maximized" (Windows convention) and the localized UI label
    /// "Maximalisiert" / equivalent. Used on SpecificSettingsView's resolution
    /// ComboBox so dropdown entries match the rest of the localized UI while
    /// the persisted value stays cross-instance-stable.
    /// </summary>
    public class ResolutionDisplayConverter : IValueConverter
    {
        /// <summary>
        /// The persisted value stays this fixed string in every language; only the displayed label
        /// is localized.
        /// </summary>
        internal const string MaximizedValue = "Maximized";

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is string s && string.Equals(s, MaximizedValue, StringComparison.Ordinal))
            {
                // Only an exact ordinal match is localized; every other resolution string passes
                // through unchanged.
                return Assets.Resources.Resources.Maximized;
            }
            return value;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Mapped back only on an exact match with the current localized label, so a label
            // saved under another language stays as it is.
            if (value is string s && string.Equals(s, Assets.Resources.Resources.Maximized, StringComparison.Ordinal))
            {
                return MaximizedValue;
            }
            return value;
        }
    }
}
