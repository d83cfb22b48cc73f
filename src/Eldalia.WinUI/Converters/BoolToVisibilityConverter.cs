namespace Eldalia.WinUI.Converters;

/// <summary>
/// Converts a boolean to <see cref="Visibility.Visible"/> / <see cref="Visibility.Collapsed"/>.
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Converts a boolean to a Visibility.
    /// </summary>
    /// <param name="value">The bool value.</param>
    /// <param name="targetType">The target type (unused).</param>
    /// <param name="parameter">Optional parameter (unused).</param>
    /// <param name="language">Language code (unused).</param>
    /// <returns>Visible if true, Collapsed if false.</returns>
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        return value is bool b && b ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Converts a Visibility back to a boolean.
    /// </summary>
    /// <param name="value">The Visibility value.</param>
    /// <param name="targetType">The target type (unused).</param>
    /// <param name="parameter">Optional parameter (unused).</param>
    /// <param name="language">Language code (unused).</param>
    /// <returns>True if visible, false if collapsed.</returns>
    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        return value is Visibility v && v == Visibility.Visible;
    }
}
