/*
 * Maps a bound value to a WPF Visibility according to the mode string given as the converter
 * parameter, and returns null for a missing or unknown mode. Non-bool values, including null, use
 * the null and empty modes. Bool values use the Hidden and Collapsed modes. Converting back throws
 * NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SignService
{
    public class VisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var mode = parameter as string;
            var stringValue = value as string;

            if (string.IsNullOrEmpty(mode))
                return null;

            // For a non-string value, stringValue is null, so CollapsedOnEmpty collapses even a
            // non-null object.
            if (!(value is bool))
            {
                switch (mode)
                {
                    case "HiddenOnNull":
                        return value != null ? Visibility.Visible : Visibility.Hidden;
                    case "CollapsedOnNull":
                        return value != null ? Visibility.Visible : Visibility.Collapsed;
                    case "HiddenOnNotNull":
                        return value != null ? Visibility.Hidden : Visibility.Visible;
                    case "CollapsedOnNotNull":
                        return value != null ? Visibility.Collapsed : Visibility.Visible;
                    case "CollapsedOnEmpty":
                        return string.IsNullOrEmpty(stringValue) ? Visibility.Collapsed : Visibility.Visible;
                    case "CollapsedOnNotEmpty":
                        return !string.IsNullOrEmpty(stringValue) ? Visibility.Collapsed : Visibility.Visible;
                    default:
                        return null;
                }
            }
            
            // The plain modes name what false becomes, while the OnTrue modes hide on true. A bool
            // paired with a mode such as HiddenOnNull reaches the default branch and returns null.
            var boolValue = (bool)value;

            switch (mode)
            {
                case "Hidden":
                    return boolValue ? Visibility.Visible : Visibility.Hidden;
                case "Collapsed":
                    return boolValue ? Visibility.Visible : Visibility.Collapsed;
                case "HiddenOnTrue":
                    return boolValue ? Visibility.Hidden : Visibility.Visible;
                case "CollapsedOnTrue":
                    return boolValue ? Visibility.Collapsed : Visibility.Visible;
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
