/*
 * Builds one outline cell from a SidebarNode, with content chosen by level. Category rows get an
 * uppercase bold green label with extra letter spacing. Issuer rows get an avatar beside a
 * semibold label, and account rows get the semibold label alone. The views are placed in a
 * horizontal stack that is pinned to the cell's leading edge and centered vertically.
 */
using AppKit;
using Foundation;

namespace Eldalia.Mac.Ui;

/// <summary>Outline cell: category header, issuer row (avatar + name), or account row
/// (name only).</summary>
public sealed class SidebarCell : NSTableCellView
{
    public SidebarCell(SidebarNode node)
    {
        NSView? avatar = null;
        NSTextField label;
        switch (node.Level)
        {
            case SidebarLevel.Category:
                // The label starts empty because its text is set next as an attributed string
                // carrying the font, color and kerning.
                label = NSTextField.CreateLabel(string.Empty);
                label.AttributedStringValue = new NSAttributedString(
                    node.Title.ToUpperInvariant(),
                    new NSStringAttributes
                    {
                        Font = NSFont.BoldSystemFontOfSize(11),
                        ForegroundColor = Brand.Green500,
                        KerningAdjustment = 0.6f,
                    });
                break;
            case SidebarLevel.Issuer:
                avatar = new AvatarView(node.Title, node.Issuer);
                label = Brand.Label(node.Title, NSFont.SystemFontOfSize(13, NSFontWeight.Semibold), Brand.Green100);
                break;
            default:
                label = Brand.Label(node.Title, NSFont.SystemFontOfSize(13, NSFontWeight.Semibold), Brand.Green100);
                break;
        }
        // Long titles end in an ellipsis. Together with the less-than-or-equal trailing
        // constraint, this keeps the text inside the cell.
        label.LineBreakMode = NSLineBreakMode.TruncatingTail;

        var stack = avatar is null
            ? NSStackView.FromViews(new NSView[] { label })
            : NSStackView.FromViews(new NSView[] { avatar, label });
        stack.Orientation = NSUserInterfaceLayoutOrientation.Horizontal;
        stack.Spacing = 8;
        stack.TranslatesAutoresizingMaskIntoConstraints = false;
        AddSubview(stack);

        stack.LeadingAnchor.ConstraintEqualTo(LeadingAnchor).Active = true;
        // Less-than-or-equal lets short content stay at the leading edge instead of being
        // stretched to the full cell width.
        stack.TrailingAnchor.ConstraintLessThanOrEqualTo(TrailingAnchor).Active = true;
        stack.CenterYAnchor.ConstraintEqualTo(CenterYAnchor).Active = true;
    }
}
