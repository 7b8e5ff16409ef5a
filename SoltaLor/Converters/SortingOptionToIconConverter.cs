/*
 * Maps each SortingOption to a Font Awesome icon class string. Enum values not listed and inputs
 * that aren't a SortingOption both get the generic sort icon, so the binding always receives a
 * class name.
 */
using Avalonia.Data.Converters;
using System;
using SoltaLor.ViewModels;

namespace SoltaLor.Converters
{
    public class SortingOptionToIconConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (value is SortingOption option)
            {
                return option switch
                {
                    SortingOption.Latest => "fa-solid fa-clock",
                    SortingOption.Popular => "fa-solid fa-fire",
                    SortingOption.Alphabetical => "fa-solid fa-sort-alpha-down",
                    SortingOption.DateCreated => "fa-solid fa-calendar",
                    SortingOption.Recommended => "fa-solid fa-star",
                    _ => "fa-solid fa-sort"
                };
            }
            return "fa-solid fa-sort";
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => throw new NotImplementedException();
    }
}
