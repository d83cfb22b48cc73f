/*
 * Lays out the sidebar from top to bottom: a header with the mark and the wordmark, then a scroll
 * view around the outline it is given, then a vertical stack of two buttons pinned to the bottom.
 * A gradient layer fills the background and is resized on every layout pass. The add button pops
 * up a menu whose three items start the QR image, Aegis import and setup key flows on PadActions.
 * The cloud button starts the backup flow.
 */
using AppKit;
using CoreAnimation;
using CoreGraphics;

namespace Eldalia.Mac.Ui;

/// <summary>
/// The sidebar: brand gradient layer + mark+"Eldalia" + the scrolling credential
/// outline + the two pinned action buttons.
/// </summary>
public sealed class SidebarView : NSView
{
    /// <summary>
    /// The colors blend along the vertical line from StartPoint (0,1) to EndPoint (0,0), in the
    /// layer's unit coordinates.
    /// </summary>
    private readonly CAGradientLayer _gradient = new()
    {
        Colors = new[] { Brand.Green900.CGColor, Brand.Green950.CGColor },
        StartPoint = new CGPoint(0, 1),
        EndPoint = new CGPoint(0, 0),
    };

    public SidebarView(
        NSOutlineView outline,
        PadActions actions,
        Eldalia.Core.CloudBackup.CloudBackupFlow cloud)
    {
        // The view must be layer-backed before Layer is read. Otherwise Layer is null and there is
        // nothing to attach the gradient to.
        WantsLayer = true;
        Layer!.AddSublayer(_gradient);

        var mark = new MarkView();
        mark.TranslatesAutoresizingMaskIntoConstraints = false;
        mark.WidthAnchor.ConstraintEqualTo(24).Active = true;
        mark.HeightAnchor.ConstraintEqualTo(24).Active = true;

        var wordmark = Brand.Label("Eldalia", NSFont.BoldSystemFontOfSize(14), NSColor.White);
        var header = NSStackView.FromViews(new NSView[] { mark, wordmark });
        header.Orientation = NSUserInterfaceLayoutOrientation.Horizontal;
        header.Spacing = 10;

        var scroll = new NSScrollView
        {
            DocumentView = outline,
            HasVerticalScroller = true,
            DrawsBackground = false,
            AutohidesScrollers = true,
        };

        // The button is created with an empty action because its real Click handler needs
        // addButton itself to place the popup. That handler is assigned after construction.
        var addButton = new BrandButton("Add One Time Pad…", "plus",
            BrandButton.Style.Primary, () => { });
        var addMenu = new NSMenu();
        addMenu.AddItem(new NSMenuItem("From QR Code Image File", (_, __) => actions.AddFromQrImageAsync()));
        addMenu.AddItem(new NSMenuItem("From Aegis Encrypted JSON", (_, __) => actions.ImportAegisAsync()));
        addMenu.AddItem(new NSMenuItem("From Setup Key", (_, __) => actions.AddFromSetupKeyAsync()));
        // With null as the item, the menu is placed at (0, Bounds.Height) in the button's
        // coordinates.
        addButton.Click = () => addMenu.PopUpMenu(null, new CGPoint(0, addButton.Bounds.Height), addButton);

        var cloudButton = new BrandButton("Cloud Backup…", "icloud",
            BrandButton.Style.Secondary, () => cloud.ShowAsync());

        var actionStack = NSStackView.FromViews(new NSView[] { addButton, cloudButton });
        actionStack.Orientation = NSUserInterfaceLayoutOrientation.Vertical;
        actionStack.Spacing = 6;
        actionStack.Alignment = NSLayoutAttribute.CenterX;

        // AddSubview stores a retained handle, so the subviews live as long as this view.
        foreach (var v in new NSView[] { header, scroll, actionStack })
        {
            v.TranslatesAutoresizingMaskIntoConstraints = false;
            AddSubview(v);
        }

        header.LeadingAnchor.ConstraintEqualTo(LeadingAnchor, 16).Active = true;
        header.TopAnchor.ConstraintEqualTo(TopAnchor, 40).Active = true;
        scroll.TopAnchor.ConstraintEqualTo(header.BottomAnchor, 16).Active = true;
        scroll.LeadingAnchor.ConstraintEqualTo(LeadingAnchor, 8).Active = true;
        scroll.TrailingAnchor.ConstraintEqualTo(TrailingAnchor, -8).Active = true;
        // The scroll view takes all the height between the header and the buttons. The outline
        // therefore grows with the window while the buttons stay 8 points above the bottom.
        scroll.BottomAnchor.ConstraintEqualTo(actionStack.TopAnchor, -8).Active = true;
        actionStack.LeadingAnchor.ConstraintEqualTo(LeadingAnchor, 8).Active = true;
        actionStack.TrailingAnchor.ConstraintEqualTo(TrailingAnchor, -8).Active = true;
        actionStack.BottomAnchor.ConstraintEqualTo(BottomAnchor, -8).Active = true;
    }

    public override void Layout()
    {
        base.Layout();
        // Auto Layout does not size sublayers, so the gradient's frame is copied from Bounds after
        // each layout pass to follow resizes.
        _gradient.Frame = Bounds;
    }
}
