/*
 * One-way WPF binding converters that turn bools, strings and ints into visibility, opacity, font
 * weight or a palette brush. Each is stateless and works alone; every ConvertBack throws
 * NotSupportedException, so they only suit one-way bindings.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace SelreLor.Desktop;

public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type t, object parameter, System.Globalization.CultureInfo c)
    {
        bool b = value is bool x && x;
        // A null or non-bool value counts as false, so with the "invert" parameter it becomes
        // Visible.
        if (parameter is "invert") b = !b;
        return b ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Visible when the string has text (for "From: x" labels).</summary>
public class NotEmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

public class BoolToOpacityConverter : IValueConverter
{
    /// <summary>
    /// Only a true bool gives full opacity; false, null or any other type dims to 0.4.
    /// </summary>
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => (value is bool b && b) ? 1.0 : 0.4;
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Picks a stable accent color from a palette based on a string's hash (initials avatars).
/// Uses a process-stable hash — string.GetHashCode() is randomized per run on .NET, which would
/// re-shuffle every avatar's color on every launch.</summary>
public class StringToBrushConverter : IValueConverter
{
    private static readonly Color[] Palette =
    {
        Color.FromRgb(31, 111, 235), Color.FromRgb(14, 159, 110), Color.FromRgb(180, 83, 9),
        Color.FromRgb(139, 92, 246), Color.FromRgb(217, 51, 63), Color.FromRgb(8, 145, 178),
        Color.FromRgb(202, 138, 4), Color.FromRgb(219, 39, 119), Color.FromRgb(45, 125, 70)
    };
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
    {
        var s = value as string ?? "";
        int hash = 0;
        // The mask keeps the hash non-negative so the modulo below is a valid index. For example,
        // "Al" gives 65 * 31 + 108 = 2123, and 2123 % 9 = 8, the last palette color; null or empty
        // text stays at 0, the first color.
        foreach (char ch in s) hash = (hash * 31 + ch) & 0x7fffffff;
        // Freezing makes the brush immutable, so it can be shared and used off the UI thread.
        var b = new SolidColorBrush(Palette[hash % Palette.Length]); b.Freeze();
        return b;
    }
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

public class IntToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Zero, negative numbers, null and non-int values all collapse.
    /// </summary>
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is int i && i > 0 ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

public class BoolToWeightConverter : IValueConverter
{
    /// <summary>
    /// Only an explicit false gives Bold; true, null or non-bool values stay Normal.
    /// </summary>
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is bool b && !b ? FontWeights.Bold : FontWeights.Normal;
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}
