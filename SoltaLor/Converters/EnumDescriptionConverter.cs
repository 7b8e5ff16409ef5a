/*
 * Turns an enum value into display text. SortingOption values map to localized resource strings.
 * Any other value is looked up by reflection for a DescriptionAttribute on its field and falls
 * back to its ToString name, while null gives an empty string.
 */
using Avalonia.Data.Converters;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using SoltaLor.ViewModels;

namespace SoltaLor.Converters
{
    public class EnumDescriptionConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value == null)
                return string.Empty;

            if (value is SortingOption option)
            {
                switch (option)
                {
                    case SortingOption.Latest:
                        return Assets.Resources.Resources.LatestRelease;
                    case SortingOption.Popular:
                        return Assets.Resources.Resources.MostPopular;
                    case SortingOption.Alphabetical:
                        return Assets.Resources.Resources.AToZ;
                    case SortingOption.DateCreated:
                        return Assets.Resources.Resources.DateCreated;
                    case SortingOption.Recommended:
                        return Assets.Resources.Resources.Recommended;
                    default:
                        // SortingOption members not listed above display their member name.
                        return option.ToString();
                }
            }

            // GetField finds a field only when ToString yields a single member name; a combined
            // flags value or an undefined number gives null, and the ToString text is returned.
            var fieldInfo = value.GetType().GetField(value.ToString()!);

            if (fieldInfo != null)
            {
                // Only the first DescriptionAttribute is used, and inherit=false limits the search
                // to the field itself.
                var attributes = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (attributes.Length > 0)
                    return attributes[0].Description;
            }

            return value.ToString()!;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
