using AppKit;
using CoreGraphics;

namespace Eldalia.Mac.Ui;

/// <summary>
/// Eldalia palette and primitives.
/// </summary>
public static class Brand
{
	private static NSColor Hex(int rgb, double alpha = 1) => NSColor.FromRgba(
		((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f, (nfloat)alpha);

	public static readonly NSColor Green100 = Hex(0xdcf0dd);
	public static readonly NSColor Green400 = Hex(0x7bc47f);
	public static readonly NSColor Green500 = Hex(0x5a9f63);
	public static readonly NSColor Green600 = Hex(0x3e7a4c);
	public static readonly NSColor Green700 = Hex(0x2b5233);
	public static readonly NSColor Green800 = Hex(0x1f3a26);
	public static readonly NSColor Green900 = Hex(0x17301d);
	public static readonly NSColor Green950 = Hex(0x0f2013);
	public static readonly NSColor Peach50 = Hex(0xfff6ec);
	public static readonly NSColor Peach600 = Hex(0xff9c66);
	public static readonly NSColor Peach700 = Hex(0xb8490d);
	public static readonly NSColor Ink900 = Hex(0x23241f);
	public static readonly NSColor Ink500 = Hex(0x767a6c);
	public static readonly NSColor Cream50 = Hex(0xfbf8f3);
	public static readonly NSColor Surface200 = Hex(0xe5e0d6);
	public static readonly NSColor SidebarHover = Hex(0xffffff, 26 / 255.0);
	public static readonly NSColor SidebarSelected = Hex(0xffffff, 36 / 255.0);

	/// <summary>
	/// Stable avatar colour for an issuer, picked from the palette by a string hash.
	/// </summary>
	public static NSColor AvatarColor(string issuer)
	{
		var hash = 0;

		foreach (var c in issuer ?? string.Empty)
			hash = (hash * 31 + c) & 0x7fffffff;

		return AvatarPalette[hash % AvatarPalette.Length];
	}

	private static readonly NSColor[] AvatarPalette =
		{
			Green600, Green500, Green700, Peach700, Peach600, Ink500, Green800, Green900,
		}
		;

	/// <summary>
	/// Up to two initials for an issuer.
	/// </summary>
	public static string Initials(string issuer)
	{
		if (string.IsNullOrWhiteSpace(issuer))
			return "?";

		// A word boundary makes "Google Workspace" read as GW rather than GO.
		var words = issuer.Split(
			new[]
				{
					' ', '-', '_', '.'
				},
			StringSplitOptions.RemoveEmptyEntries);

		if (words.Length >= 2)
			return (char.ToUpperInvariant(words[0][0]) + "" + char.ToUpperInvariant(words[1][0]));

		var compact = issuer.Trim();

		return compact.Length >= 2
				? compact[..2].ToUpperInvariant()
				: compact.ToUpperInvariant();
	}

	public static NSFont Heading(double size) => NSFont.SystemFontOfSize((nfloat)size, NSFontWeight.Semibold);

	/// <summary>
	/// Single place a label's font and colour are chosen.
	/// </summary>
	public static NSTextField Label(string text, NSFont font = null, NSColor color = null)
	{
		var field = NSTextField.CreateLabel(text);
		field.Font = font ?? NSFont.SystemFontOfSize(13);
		field.TextColor = color ?? Ink900;

		return field;
	}
}
