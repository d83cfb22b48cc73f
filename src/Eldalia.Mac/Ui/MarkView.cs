using AppKit;
using CoreGraphics;

namespace Eldalia.Mac.Ui;

/// <summary>
/// The Eldalia 3x3 pad mark, drawn with Core Graphics.
/// </summary>
public sealed class MarkView : NSView
{
	// True for the three accent cells (idx 1, 3, 8).
	private static readonly bool[] Accent =
		{
			false, true, false,
			true, false, false,
			false, false, true,
		}
		;

	public override bool IsFlipped => true;

	public override void DrawRect(CGRect dirtyRect)
	{
		var ctx = NSGraphicsContext.CurrentContext.CGContext;
		var size = Bounds.Width;
		var corner = size * 0.25f;

		ctx.SaveState();
		ctx.AddPath(CGPath.FromRoundedRect(Bounds, corner, corner));
		ctx.Clip();

		using (var space = CGColorSpace.CreateDeviceRGB())
		{
			using (var gradient = new CGGradient(
				space, new[]
					{
						Brand.Green600.CGColor, Brand.Green800.CGColor,
					}, new nfloat[]
					{
						0, 1,
					}))
			{
				ctx.DrawLinearGradient(gradient, new CGPoint(0, 0), new CGPoint(size, size), CGGradientDrawingOptions.None);
			}
		}

		ctx.RestoreState();

		// Cell geometry on a 48-unit grid: 7 inset, 2.5 gap, 2 corner radius.
		var inset = size * 7f / 48f;
		var gap = size * 2.5f / 48f;
		var cell = (size - 2 * inset - 2 * gap) / 3;
		var radius = size * 2f / 48f;

		for (var i = 0; i < Accent.Length; i++)
		{
			var rect = new CGRect(
				inset + i % 3 * (cell + gap),
				inset + i / 3 * (cell + gap),
				cell,
				cell);

			(Accent[i] ? Brand.Peach600 : Brand.Peach50).SetFill();
			NSBezierPath.FromRoundedRect(rect, radius, radius).Fill();
		}
	}
}
