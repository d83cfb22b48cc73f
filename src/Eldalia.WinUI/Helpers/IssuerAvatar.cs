namespace Eldalia.WinUI.Helpers;

/// <summary>
/// Shared initials + deterministic palette colour for an issuer/service name, so the accounts list avatar and
/// the detail panel's hero card always agree.
/// </summary>
public static class IssuerAvatar
{
    // Fully opaque avatar fills.
    private const byte AvatarAlpha = 255;

    private static readonly Windows.UI.Color[] Palette =
    {
        Windows.UI.Color.FromArgb(AvatarAlpha, 0x3E, 0x7A, 0x4C),
        Windows.UI.Color.FromArgb(AvatarAlpha, 0x5A, 0x9F, 0x63),
        Windows.UI.Color.FromArgb(AvatarAlpha, 0x2B, 0x52, 0x33),
        Windows.UI.Color.FromArgb(AvatarAlpha, 0xB8, 0x49, 0x0D),
        Windows.UI.Color.FromArgb(AvatarAlpha, 0xFF, 0x9C, 0x66),
        Windows.UI.Color.FromArgb(AvatarAlpha, 0x76, 0x7A, 0x6C),
        Windows.UI.Color.FromArgb(AvatarAlpha, 0x1F, 0x3A, 0x26),
        Windows.UI.Color.FromArgb(AvatarAlpha, 0x17, 0x30, 0x1D),
    };

    /// <summary>
    /// Derives 1-2 letter initials from an issuer/service name: first letter of the first two space-, hyphen-,
    /// underscore- or dot-separated words ("GitHub, Inc." → "GI"); a single-word name falls back to its first two
    /// letters; a 1-letter name falls back to that single letter; an empty/whitespace name falls back to "?".
    /// </summary>
    /// <param name="issuer">The issuer/service name.</param>
    /// <returns>The initials, without padding.</returns>
    public static string Initials(string issuer)
    {
        if (string.IsNullOrWhiteSpace(issuer))
        {
            return "?";
        }

        char[] separators = { ' ', '-', '_', '.' };
        string[] words = issuer.Split(separators, StringSplitOptions.RemoveEmptyEntries);

        if (words.Length >= 2)
        {
            return $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[1][0])}";
        }

        string trimmed = issuer.Trim();

        if (trimmed.Length < 2)
        {
            return trimmed.ToUpperInvariant();
        }

        return trimmed.Substring(0, 2).ToUpperInvariant();
    }

    /// <summary>
    /// Picks a deterministic fill colour for <paramref name="issuer"/>: a stable non-negative hash of its characters,
    /// mod the palette size.
    /// </summary>
    /// <param name="issuer">The issuer/service name.</param>
    /// <returns>The palette colour for this issuer.</returns>
    public static Windows.UI.Color ColorFor(string issuer)
    {
        int hash = 0;
        string value = issuer ?? string.Empty;

        foreach (char ch in value)
        {
            hash = (hash * 31 + ch) & int.MaxValue;
        }

        return Palette[hash % Palette.Length];
    }

    /// <summary>
    /// A <see cref="Microsoft.UI.Xaml.Media.SolidColorBrush"/> wrapping <see cref="ColorFor"/>, for binding onto a Border/Ellipse's Background without
    /// restating the conversion at every call site.
    /// </summary>
    /// <param name="issuer">The issuer/service name.</param>
    /// <returns>A solid brush in the deterministic palette colour for this issuer.</returns>
    public static Microsoft.UI.Xaml.Media.Brush BrushFor(string issuer)
    {
        return new Microsoft.UI.Xaml.Media.SolidColorBrush(ColorFor(issuer));
    }
}
