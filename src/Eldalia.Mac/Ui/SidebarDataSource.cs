/*
 * Groups the repository's pads by type, then by issuer, into a tree of nodes and serves it to an
 * NSOutlineView through the data-source overrides. The overrides read only the tree built by the
 * last Rebuild, so Rebuild must run before the view reloads to show repository changes; an item
 * that is not a node stands for the root level.
 */
using AppKit;
using Foundation;
using Eldalia.Core.Models;
using Eldalia.Core.Services;

namespace Eldalia.Mac.Ui;

// The sidebar's three-level outline over the flat pad list: a type, then an issuer, then an account.
// The data source owns the tree; the outline view maps clicks back through it.
public sealed class SidebarDataSource : NSOutlineViewDataSource
{
    private readonly IPadRepository _repository;
    private List<SidebarNode> _roots;

    public SidebarDataSource(IPadRepository repository)
    {
        _repository = repository;
        _roots = [];
    }

    // Rebuilds the tree from the repository. Types without pads get no category.
    public void Rebuild()
    {
        _roots = [];
        (OtpType type, string label)[] categories =
        [
            (OtpType.Totp, "Time-based"),
            (OtpType.Hotp, "Counter-based"),
        ];
        foreach ((OtpType type, string label) in categories)
        {
            SidebarNode category = new(SidebarLevel.Category, label);
            // Keyed by the raw issuer string with the default case-sensitive comparer, while the
            // sort ignores case, so "Acme" and "acme" become two adjacent issuer nodes.
            Dictionary<string, SidebarNode> issuers = [];

            foreach (OtpPad pad in _repository.Pads
                .Where(p => p.Type == type)
                .OrderBy(p => p.Issuer, StringComparer.OrdinalIgnoreCase))
            {
                if (!issuers.TryGetValue(pad.Issuer, out SidebarNode? issuerNode))
                {
                    // The title comes from the repository's display name, but the node keeps the
                    // raw issuer as its key.
                    issuerNode = new SidebarNode(SidebarLevel.Issuer, _repository.GetIssuerDisplayName(pad.Issuer), pad.Issuer);
                    issuers[pad.Issuer] = issuerNode;
                    category.Children.Add(issuerNode);
                }
                issuerNode.Children.Add(new SidebarNode(SidebarLevel.Account, pad.AccountNameDisplay, pad.Issuer, pad));
            }

            if (category.Children.Count > 0)
            {
                _roots.Add(category);
            }
        }
    }

    public override nint GetChildrenCount(NSOutlineView outlineView, NSObject item)
        => item is SidebarNode node ? node.Children.Count : _roots.Count;

    public override NSObject GetChild(NSOutlineView outlineView, nint childIndex, NSObject item)
        => item is SidebarNode node ? node.Children[(int)childIndex] : _roots[(int)childIndex];

    /// <summary>
    /// Account nodes never get children, so only category and issuer rows expand.
    /// </summary>
    public override bool ItemExpandable(NSOutlineView outlineView, NSObject item)
        => item is SidebarNode { Children.Count: > 0 };

    /// <summary>
    /// An item that is not a node shows an empty title.
    /// </summary>
    public override NSObject GetObjectValue(NSOutlineView outlineView, NSTableColumn tableColumn, NSObject item)
        => new NSString(item is SidebarNode node ? node.Title : string.Empty);
}
