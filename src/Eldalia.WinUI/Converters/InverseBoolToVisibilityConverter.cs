namespace Eldalia.WinUI.Converters;

/// <summary>
/// Converts a boolean to <see cref="Visibility.Collapsed"/> / <see cref="Visibility.Visible"/> (inverted from
/// <see cref="BoolToVisibilityConverter"/>).
/// </summary>
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Converts a boolean to a Visibility (inverted).
    /// </summary>
    /// <param name="value">The bool value.</param>
    /// <param name="targetType">The target type (unused).</param>
    /// <param name="parameter">Optional parameter (unused).</param>
    /// <param name="language">Language code (unused).</param>
    /// <returns>Collapsed if true, Visible if false.</returns>
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        return value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Converts a Visibility back to a boolean (inverted).
    /// </summary>
    /// <param name="value">The Visibility value.</param>
    /// <param name="targetType">The target type (unused).</param>
    /// <param name="parameter">Optional parameter (unused).</param>
    /// <param name="language">Language code (unused).</param>
    /// <returns>True if collapsed, false if visible.</returns>
    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        return value is Visibility v && v == Visibility.Collapsed;
    }
}
