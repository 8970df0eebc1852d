using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AlriMex.Launcher;

/// <summary>
/// Visible when the bound value's text is one of the parameter's names ("home|updating"), so
/// one property can pick the page, the modal or the picker's tab.
/// </summary>
public sealed class IsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => ((string?)parameter ?? "").Split('|').Contains(value?.ToString()) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Visible for a value that is there: not null, not an empty text, not false; "Not" as parameter turns it round.</summary>
public sealed class ShownConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var shown = value is not (null or false or "");
        return shown != ("Not" == (string?)parameter) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Epoch milliseconds as local date and time; no value reads "—" (a ban without an end).</summary>
public sealed class EpochConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is long ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("g", culture) : "—";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
