/*
 * Builds a clickable, layer-backed view in one of two looks and turns a press and release into a
 * Click callback. The constructor styles the layer, places a system-symbol icon beside a white
 * label in a centred stack, and fixes the height at 38 points. For Primary it also adds a gradient
 * sublayer that Layout keeps sized to the bounds. MouseDown and MouseUp share the _pressed flag
 * and dim the view while it is held.
 */
using AppKit;
using CoreAnimation;
using CoreGraphics;

namespace Eldalia.Mac.Ui;

/// <summary>
/// The two brand buttons: a peach-600-to-peach-700 diagonal gradient for the main
/// action, and a dark green-800 button with a green-600 hairline for the secondary one.
/// </summary>
public sealed class BrandButton : NSView
{
	public enum Style
	{
		Primary,
		Secondary
	}

	private readonly Style _style;
	private readonly CAGradientLayer _gradient;
	/// <summary>
	/// Set on mouse-down and cleared on every mouse-up, so a release counts only when the press
	/// also began on this view.
	/// </summary>
	private bool _pressed;

	public BrandButton(string title, string symbol, Style style, Action click)
	{
		_style = style;
		Click = click;

		WantsLayer = true;
		Layer.CornerRadius = 14;
		// Clips the gradient sublayer to the rounded corners.
		Layer.MasksToBounds = true;

		if (style is Style.Primary)
		{
			_gradient = new CAGradientLayer
				{
					Colors = new[]
						{
							Brand.Peach600.CGColor, Brand.Peach700.CGColor,
						},
					StartPoint = new CGPoint(0, 1),
					EndPoint = new CGPoint(1, 0),
				}
				;

			Layer.AddSublayer(_gradient);
		}
		else
		{
			Layer.BackgroundColor = Brand.Green800.CGColor;
			Layer.BorderColor = Brand.Green600.CGColor;
			Layer.BorderWidth = 1;
		}

		var icon = new NSImageView
			{
				Image = NSImage.GetSystemSymbol(symbol, null),
				ContentTintColor = style is Style.Primary ? NSColor.White : Brand.Green400,
			}
			;

		var text = Brand.Label(
				title,
				NSFont.SystemFontOfSize(13, style is Style.Primary ? NSFontWeight.Semibold : NSFontWeight.Regular),
				NSColor.White);

		var stack = NSStackView.FromViews(new NSView[] { icon, text });
		stack.Orientation = NSUserInterfaceLayoutOrientation.Horizontal;
		stack.Spacing = 8;
		stack.TranslatesAutoresizingMaskIntoConstraints = false;
		AddSubview(stack);

		stack.CenterXAnchor.ConstraintEqualTo(CenterXAnchor).Active = true;
		stack.CenterYAnchor.ConstraintEqualTo(CenterYAnchor).Active = true;

		HeightAnchor.ConstraintEqualTo(38).Active = true;

		AccessibilityRole = NSAccessibilityRoles.ButtonRole;
		AccessibilityLabel = title;
	}

	/// <summary>
	/// Fired on mouse-up inside the button after a press that began on it.
	/// </summary>
	public Action Click { get; set; }

	/// <summary>
	/// Lets a click on an inactive window press the button at once, rather than only activating the
	/// window.
	/// </summary>
	public override bool AcceptsFirstMouse(NSEvent theEvent) => true;

	public override void Layout()
	{
		base.Layout();

		// The gradient sublayer does not follow the view's size on its own, so its frame is reset
		// on each layout pass; Secondary has no gradient.
		if (_gradient is not null)
			_gradient.Frame = Bounds;
	}

	public override void MouseDown(NSEvent theEvent)
	{
		_pressed = true;
		AlphaValue = 0.8f;
	}

	public override void MouseUp(NSEvent theEvent)
	{
		AlphaValue = 1;

		// The event location is in window coordinates, and converting from null maps it into this
		// view's space before the bounds test.
		var inside = Bounds.Contains(ConvertPointFromView(theEvent.LocationInWindow, null));

		// Releasing outside the bounds cancels the click, while full opacity is restored either
		// way.
		if (_pressed && inside)
			Click.Invoke();

		_pressed = false;
	}
}
