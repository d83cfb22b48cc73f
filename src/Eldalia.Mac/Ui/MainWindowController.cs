/*
 * Builds the main window as a vertical split, with the sidebar on one side and the detail view on
 * the other; the outline's data source wraps the pad repository. Rebuild reloads the outline from
 * the repository and finds the remembered pad again by its secret key. It then passes that pad, or
 * null, to the detail view, and hides the sidebar while there are no pads. Repository changes and
 * vault lock state changes are handled by posting a rebuild or a detail refresh through
 * MainThread.Post. Selecting an account row in the outline updates the remembered key and the
 * shown pad. The _rebuilding flag keeps a reload from overwriting that key.
 */
using AppKit;
using Foundation;
using Eldalia.Core.CloudBackup;
using Eldalia.Core.Services;
using Eldalia.Mac.Platform;
using ObjCRuntime;

using OtpPad = Eldalia.Core.Models.OtpPad;

namespace Eldalia.Mac.Ui;

/// <summary>
/// Main window controller: hosts the sidebar outline and the detail view, and keeps
/// the selection in step with the shown pad across rebuilds.
/// </summary>
public sealed class MainWindowController : NSWindowController
{
    private readonly IPadRepository _repository;
    private readonly SidebarDataSource _source;
    private readonly NSOutlineView _outline;
    private readonly DetailView _detail;
    private readonly SidebarView _sidebar;
    private readonly NSSplitView _split;
    /// <summary>
    /// The secret key of the pad the user last picked. This key is how the same pad is found again
    /// after a rebuild. It is null when no pad is shown.
    /// </summary>
    private string? _selectedKey;
    /// <summary>
    /// True only while the outline reloads. OnSelectionChanged ignores every notification raised
    /// during that window.
    /// </summary>
    private bool _rebuilding;

    public MainWindowController(
        IPadRepository repository,
        IVaultLockService vaultLock,
        IOtpGenerator generator,
        PadActions actions,
        CloudBackupFlow cloud)
        : base(new NSWindow(
            new CoreGraphics.CGRect(0, 0, 960, 620),
            NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable
                | NSWindowStyle.Resizable | NSWindowStyle.FullSizeContentView,
            NSBackingStore.Buffered,
            false))
    {
        _repository = repository;
        _source = new SidebarDataSource(repository);

        var column = new NSTableColumn("pad");
        _outline = new NSOutlineView { HeaderView = null, BackgroundColor = NSColor.Clear };
        _outline.AddColumn(column);
        _outline.OutlineTableColumn = column;
        _outline.DataSource = _source;
        _outline.Delegate = new OutlineDelegate(this);

        _detail = new DetailView(repository, generator, vaultLock, actions);
        _sidebar = new SidebarView(_outline, actions, cloud);
        _split = new NSSplitView { IsVertical = true, DividerStyle = NSSplitViewDividerStyle.Thin };
        _split.AddArrangedSubview(_sidebar);
        _split.AddArrangedSubview(_detail);

        MainWindow.Title = "Eldalia";
        MainWindow.TitlebarAppearsTransparent = true;
        MainWindow.TitleVisibility = NSWindowTitleVisibility.Hidden;
        MainWindow.ContentView = _split;
        MainWindow.Center();

        repository.Changed += OnPadsChanged;
        vaultLock.StateChanged += OnDetailRefresh;
        Rebuild();
    }

    public NSWindow MainWindow => Window!;

    public OtpPad? SelectedPad => _detail.Pad;

    public void Rebuild()
    {
        _rebuilding = true;
        _source.Rebuild();
        _outline.ReloadData();
        // A null item starts at the root, and expandChildren opens every level, so all account
        // rows exist for SelectRow to scan.
        _outline.ExpandItem(null, expandChildren: true);
        _rebuilding = false;

        // Restore / clear the selection to track the shown pad.
        var pad = _selectedKey is null
            ? null
            : _repository.Pads.FirstOrDefault(p => p.SecretKey == _selectedKey);
        // If the remembered pad no longer exists, the key is dropped and the detail view is
        // cleared with null.
        if (pad is null) { _selectedKey = null; }
        else { SelectRow(pad.SecretKey); }
        _detail.SetPad(pad);

        bool hasPads = _repository.Pads.Count > 0;
        // Acts only when visibility must flip: Hidden equal to hasPads means the sidebar is hidden
        // while pads exist, or shown while none do.
        if (_sidebar.Hidden == hasPads)
        {
            _sidebar.Hidden = !hasPads;
            // The divider is reset to 300 points only when the sidebar reappears, not on every
            // rebuild.
            if (hasPads) { _split.SetPositionOfDivider(300, 0); }
        }
    }

    private void SelectRow(string key)
    {
        // A linear scan over the rows. Rebuild expanded everything first, so every account row can
        // be reached. If no row matches, nothing is selected.
        for (nint row = 0; row < _outline.RowCount; row++)
        {
            if (_outline.ItemAtRow(row) is SidebarNode { Pad: { } p } && p.SecretKey == key)
            {
                _outline.SelectRow(row, byExtendingSelection: false);
                return;
            }
        }
    }

    private void OnSelectionChanged()
    {
        if (_rebuilding) { return; }
        // With no selection, SelectedRow is -1 and ItemAtRow yields no node, so node is null and
        // the check below skips.
        var node = _outline.ItemAtRow(_outline.SelectedRow) as SidebarNode;
        // Only account rows change the key and the detail view. Clearing the selection leaves both
        // as they were.
        if (node?.Level == SidebarLevel.Account && node.Pad is { } pad)
        {
            _selectedKey = pad.SecretKey;
            _detail.SetPad(pad);
        }
    }

    // The ObjC delegate subset.
    internal sealed class OutlineDelegate(MainWindowController owner) : NSOutlineViewDelegate
    {
        /// <summary>
        /// Category and issuer rows refuse selection, so any selected row is an account row.
        /// </summary>
        public override bool ShouldSelectItem(NSOutlineView outlineView, NSObject item) =>
            item is SidebarNode { Level: SidebarLevel.Account };

        public override System.Runtime.InteropServices.NFloat GetRowHeight(NSOutlineView outlineView, NSObject item) => 30;

        public override NSTableRowView RowViewForItem(NSOutlineView outlineView, NSObject item) => new BrandRowView();

        public override NSView? GetView(NSOutlineView outlineView, NSTableColumn? tableColumn, NSObject item)
        {
            return item is SidebarNode node ? new SidebarCell(node) : null;
        }

        public override void SelectionDidChange(NSNotification notification) => owner.OnSelectionChanged();
    }

    /// <summary>
    /// The work is queued through MainThread.Post rather than run inside the event handler.
    /// </summary>
    private void OnPadsChanged(object sender, System.EventArgs e) => MainThread.Post(Rebuild);
    private void OnDetailRefresh() => MainThread.Post(_detail.Refresh);
}
