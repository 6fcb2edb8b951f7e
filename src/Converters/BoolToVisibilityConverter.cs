using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ClickForge.Converters;

/// <summary>
/// Converts bool → Visibility for XAML bindings.
/// Supports an optional "Invert" parameter to swap the logic.
/// </summary>
public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var invert = parameter is "Invert";
        var boolVal = value is bool b && b;

        if (invert) boolVal = !boolVal;

        return boolVal ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var visible = value is Visibility v && v == Visibility.Visible;
        return parameter is "Invert" ? !visible : visible;
    }
}

/// <summary>
/// Inverts a bool → bool for XAML bindings (e.g., !IsEditing).
/// </summary>
public class BoolInverterConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not bool b) return value;
        return !b;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not bool b) return value;
        return !b;
    }
}

/// <summary>
/// Returns green brush when running, red otherwise.
/// </summary>
public class RunningStatusBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var isRunning = value is bool b && b;
        return isRunning
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80))   // #4CAF50
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 67, 54));  // #F44336
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Visibility converter: visible when int value >= N (e.g., extra buttons).
/// </summary>
public class IntToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// parameter: the threshold number (default=1).
    /// Shows the element when value >= threshold.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var threshold = 1;
        if (parameter is string s && int.TryParse(s, out var n)) threshold = n;

        return value is int i && i >= threshold ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// True when all bound values are equal (e.g., a row's button number and the pressed button).
/// </summary>
public class EqualValuesConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => values.Length > 1 && values.All(v => Equals(v, values[0]));

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
