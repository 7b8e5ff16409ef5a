using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Data;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

namespace SoltaLor.Converters
{
    public class SubtractHeightConverter : IMultiValueConverter
    {
        // Constants
        private const double MIN_HEIGHT = 50;
        private const double DEFAULT_HEIGHT = 100;
        private const double SAFETY_MARGIN = 40;
        /// <summary>
        /// Expects at least six values: the parent height first, then five child heights.
        /// </summary>
        private const int MIN_VALUES = 6;
        private const int THROTTLE_MS = 100;

        // State
        private static double _lastResult = DEFAULT_HEIGHT;
        private static DateTime _lastCalculation = DateTime.MinValue;
        private static string? _lastInputs;

        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Don't process null or empty collections
            if (values == null)
                return _lastResult;

            // Handle DoNothing and other unset values
            if (values.Any(v => v == null || v == BindingOperations.DoNothing || v is UnsetValueType))
                return _lastResult;

            // Throttle calculations to prevent excessive updates
            var inputs = string.Join("|", values);
            if (inputs == _lastInputs && (DateTime.Now - _lastCalculation).TotalMilliseconds < THROTTLE_MS)
                return _lastResult;
            _lastInputs = inputs;

            try
            {
                // Convert values to double safely
                var numericValues = new List<double>();
                foreach (var val in values)
                {
                    // Parsing the string form first; IConvertible is the fallback for values whose
                    // text does not parse.
                    if (double.TryParse(val!.ToString(), out var numericValue))
                        numericValues.Add(numericValue);
                    else if (val is IConvertible convertible)
                        numericValues.Add(convertible.ToDouble(culture));
                    else
                        return _lastResult; // Fail safe - don't process non-convertible values
                }

                if (numericValues.Count < MIN_VALUES)
                    return _lastResult;

                double parentHeight = numericValues[0];
                if (parentHeight <= 0)
                    return _lastResult; // Skip invalid parent height

                // Sum all child elements height
                double childrenHeight = numericValues.Skip(1).Take(4).Sum() + numericValues[5];

                // Calculate remaining height and ensure it's not negative
                double remainingHeight = Math.Max(0, parentHeight - childrenHeight);

                // Apply safety margin for smoother layout
                double result;
                // Example: 300 parent minus 180 children leaves 120, minus the 40 margin gives 80.
                // Leaving 30 would give 30 * 0.6 = 18, raised to the 50 minimum.
                if (remainingHeight > SAFETY_MARGIN)
                {
                    result = Math.Max(MIN_HEIGHT, remainingHeight - SAFETY_MARGIN);
                }
                else
                {
                    // If very little space remains, allocate a percentage instead
                    result = Math.Max(MIN_HEIGHT, remainingHeight * 0.6);
                }

                // Only update if significantly different (helps prevent jitter)
                if (Math.Abs(_lastResult - result) > 1.0)
                {
                    _lastResult = result;
                    _lastCalculation = DateTime.Now;
                }

                return _lastResult;
            }
            catch
            {
                // If anything goes wrong, return last valid result
                return _lastResult;
            }
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
