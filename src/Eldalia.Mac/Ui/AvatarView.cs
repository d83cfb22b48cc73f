/*
 * Draws a fixed-size filled circle in the color Brand picks for the issuer, with the initials
 * Brand derives from the title centered on it in small white semibold text.
 */
using AppKit;
using CoreGraphics;
using Foundation;

namespace Eldalia.Mac.Ui;

/// <summary>Circular issuer avatar: deterministic color + first-letter initials.</summary>
public sealed class AvatarView : NSView
{
    private readonly string _initials;
    private readonly NSColor _color;

    public AvatarView(string title, string issuer)
    {
        _initials = Brand.Initials(title);
        _color = Brand.AvatarColor(issuer);
        TranslatesAutoresizingMaskIntoConstraints = false;
        // The view is pinned at 22 by 22 points, and DrawRect fills the oval inscribed in Bounds,
        // so the shape stays a circle only while width equals height.
        WidthAnchor.ConstraintEqualTo(22).Active = true;
        HeightAnchor.ConstraintEqualTo(22).Active = true;
    }

    public override void DrawRect(CGRect dirtyRect)
    {
        _color.SetFill();
        NSBezierPath.FromOvalInRect(Bounds).Fill();
        var text = new NSAttributedString(_initials, new NSStringAttributes
        {
            Font = NSFont.SystemFontOfSize(10, NSFontWeight.Semibold),
            ForegroundColor = NSColor.White,
        });
        var size = text.Size;
        // Centers the text. For example, a 12-point-wide string in the 22-point bounds starts at x
        // = (22 - 12) / 2 = 5.
        text.DrawAtPoint(new CGPoint(
            (Bounds.Width - size.Width) / 2,
            (Bounds.Height - size.Height) / 2));
    }
}
