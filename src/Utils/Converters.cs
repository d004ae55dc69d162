/*
 * WPF binding converters. One maps a bool to Visible or Collapsed and back; the other negates a
 * bool in both directions.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace CleanMaster.Utils;

public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is bool boolean)
            return boolean ? Visibility.Visible : Visibility.Collapsed;
        // Non-bool values, including null, collapse the element.
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is Visibility visibility)
            return visibility == Visibility.Visible;
        // Hidden maps back to false, as does any value that isn't a Visibility.
        return false;
    }
}

public class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is bool boolean)
            return !boolean;
        // A non-bool input becomes true here, while ConvertBack returns false for the same input.
        return true;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is bool boolean)
            return !boolean;
        return false;
    }
}
