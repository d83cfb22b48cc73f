namespace Eldalia.WinUI.Converters;

/// <summary>
/// Converts a string to uppercase.
/// </summary>
public sealed class UppercaseConverter : IValueConverter
{
    /// <summary>
    /// Converts a string to uppercase.
    /// </summary>
    /// <param name="value">The string value.</param>
    /// <param name="targetType">The target type (unused).</param>
    /// <param name="parameter">Optional parameter (unused).</param>
    /// <param name="language">Language code (unused).</param>
    /// <returns>The uppercased string, or the original value if not a string.</returns>
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        return value is not string s ? value : s.ToUpperInvariant();
    }

    /// <summary>
    /// Converts back (not supported).
    /// </summary>
    /// <param name="value">Unused.</param>
    /// <param name="targetType">Unused.</param>
    /// <param name="parameter">Unused.</param>
    /// <param name="language">Unused.</param>
    /// <returns>Nothing — throws <see cref="NotSupportedException"/>.</returns>
    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
