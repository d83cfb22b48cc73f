using Foundation;
using Eldalia.Core.Models;

namespace Eldalia.Mac.Ui;

// One node of the sidebar tree: a category, an issuer or an account. NSObject because the outline
// view's items are Objective-C objects. The node carries what a row needs and its subtree.
public sealed class SidebarNode(SidebarLevel level, string title, string issuer = "", OtpPad? pad = null)
    : NSObject
{
    public SidebarLevel Level { get; } = level;
    public string Title { get; } = title;
    public string Issuer { get; } = issuer;
    public OtpPad? Pad { get; } = pad;
    public List<SidebarNode> Children { get; } = [];
}
