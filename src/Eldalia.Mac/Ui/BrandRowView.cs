using AppKit;
using CoreGraphics;

namespace Eldalia.Mac.Ui;

/// <summary>Tables paint their own selection highlight, so the sidebar's
/// rounded, brand-tinted pill has to be painted here rather than relying on
/// the table view's built-in selection highlight.</summary>
public sealed class BrandRowView : NSTableRowView
{
    public override void DrawSelection(CGRect dirtyRect)
    {
        Brand.SidebarSelected.SetFill();
        var rect = new CGRect(0, 1, Bounds.Width, Bounds.Height - 2);
        var path = NSBezierPath.FromRoundedRect(rect, 8, 8);
        path.Fill();
    }

}
