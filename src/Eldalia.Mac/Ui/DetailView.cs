/*
 * Shows one of three centred states: a locked prompt, a welcome screen with add buttons, or the
 * selected pad's issuer, account, code, note and countdown, with a command row at the top right.
 * SetPad stores the pad and calls Refresh. Refresh first decides from the lock state and Pad which
 * groups are hidden, then fills the labels and hands off to RefreshCode and RefreshRemaining. A
 * repeating half-second timer redraws time-based pads only, so a counter-based code changes only
 * when Refresh runs again. Every command passes Pad to PadActions, and the command row is visible
 * only while a pad is selected and the vault is unlocked.
 */
using AppKit;
using Foundation;
using Eldalia.Core.Models;
using Eldalia.Core.Services;
using ObjCRuntime;

namespace Eldalia.Mac.Ui;

// The detail panel: the selected pad's code, or a Welcome / Locked state with
// the matching add actions. Driven by (repository, generator, vaultLock, actions).
public sealed class DetailView : NSView
{
    private readonly IPadRepository _repository;
    private readonly IOtpGenerator _generator;
    private readonly IVaultLockService _vaultLock;
    private readonly PadActions _actions;
    /// <summary>
    /// The Next button, kept so that UpdateVisibility can show it only for counter-based (HOTP)
    /// pads.
    /// </summary>
    private readonly NSView _next;
    /// <summary>
    /// Created in the constructor and kept so that Dispose can invalidate it.
    /// </summary>
    private readonly NSTimer _tick;

    public OtpPad? Pad { get; private set; }

    private readonly NSTextField _issuer = Brand.Label(string.Empty, NSFont.SystemFontOfSize(13, NSFontWeight.Semibold), Brand.Ink500);
    private readonly NSTextField _title = Brand.Label(string.Empty, NSFont.SystemFontOfSize(34, NSFontWeight.Semibold));
    private readonly NSTextField _code = Brand.Label(string.Empty, NSFont.MonospacedDigitSystemFontOfSize(48, NSFontWeight.Semibold));
    private readonly NSTextField _note = Brand.Label(string.Empty, null, Brand.Ink500);
    private readonly NSTextField _remaining = Brand.Label(string.Empty, NSFont.SystemFontOfSize(11), Brand.Ink500);
    private readonly CountdownBar _bar = new();

    private readonly NSStackView _content = Column();
    private readonly NSStackView _countdown = Column();
    private readonly NSStackView _welcome = Column();
    private readonly NSStackView _locked = Column();
    private readonly NSStackView _commands = new() { Orientation = NSUserInterfaceLayoutOrientation.Horizontal, Spacing = 2 };
    /// <summary>
    /// Kept for PopUpMenu, which opens the menu anchored under the Export button.
    /// </summary>
    private NSMenu? _exportMenu;
    private NSButton? _exportButton;

    public DetailView(IPadRepository repository, IOtpGenerator generator, IVaultLockService vaultLock, PadActions actions)
    {
        _repository = repository;
        _generator = generator;
        _vaultLock = vaultLock;
        _actions = actions;
        WantsLayer = true;
        Layer!.BackgroundColor = Brand.Cream50.CGColor;

        foreach (var label in new[] { _issuer, _title, _code, _note })
        {
            label.Alignment = NSTextAlignment.Center;
            label.LineBreakMode = NSLineBreakMode.ByWordWrapping;
        }
        _bar.TranslatesAutoresizingMaskIntoConstraints = false;
        _bar.WidthAnchor.ConstraintEqualTo(320).Active = true;   // 320pt green bar
        _remaining.Alignment = NSTextAlignment.Center;
        _countdown.Spacing = 6;
        _countdown.AddArrangedSubview(_bar);
        _countdown.AddArrangedSubview(_remaining);
        _content.AddArrangedSubview(_issuer);
        _content.AddArrangedSubview(_title);
        _content.AddArrangedSubview(_code);
        _content.AddArrangedSubview(_note);
        _content.AddArrangedSubview(_countdown);
        // Adds a wider gap below the code so that it stands apart from the note and the countdown.
        _content.SetCustomSpacing(24, _code);

        BuildCommands();
        BuildWelcome();
        BuildLocked();

        // All three groups share the same centre and a width of at most the view's width minus 40,
        // so they overlap. UpdateVisibility leaves exactly one of them visible.
        foreach (var group in new NSView[] { _content, _welcome, _locked })
        {
            group.TranslatesAutoresizingMaskIntoConstraints = false;
            AddSubview(group);
            group.CenterXAnchor.ConstraintEqualTo(CenterXAnchor).Active = true;
            group.CenterYAnchor.ConstraintEqualTo(CenterYAnchor).Active = true;
            group.WidthAnchor.ConstraintLessThanOrEqualTo(WidthAnchor, 1, -40).Active = true;
        }

        _commands.TranslatesAutoresizingMaskIntoConstraints = false;
        AddSubview(_commands);
        _commands.TopAnchor.ConstraintEqualTo(TopAnchor, 12).Active = true;
        _commands.TrailingAnchor.ConstraintEqualTo(TrailingAnchor, -16).Active = true;
        // Index 1 is Next because BuildCommands adds Copy, Next, Edit, Delete and Export in that
        // order. Reordering those calls would point this at another button, and this line must run
        // after BuildCommands.
        _next = _commands.ArrangedSubviews[1];

        _tick = NSTimer.CreateRepeatingScheduledTimer(0.5, _ => OnTick());
        // Sets the starting state to either the locked view or the welcome view, depending on the
        // lock service.
        SetPad(null);
    }

    private static NSStackView Column() => new()
    {
        Orientation = NSUserInterfaceLayoutOrientation.Vertical,
        Spacing = 12,
        Alignment = NSLayoutAttribute.CenterX,
    };

    private void BuildCommands()
    {
        // Builds a borderless toolbar button with a green symbol and a dark 13pt title, and runs
        // the given action on click.
        NSButton Tool(string title, string symbol, Action action)
        {
            var button = NSButton.CreateButton(title, NSImage.GetSystemSymbol(symbol, null)!, () => action());
            button.Bordered = false;
            button.ImagePosition = NSCellImagePosition.ImageLeading;
            button.ContentTintColor = Brand.Green700;
            button.AttributedTitle = new NSAttributedString(title, new NSStringAttributes
            {
                ForegroundColor = Brand.Ink900,
                Font = NSFont.SystemFontOfSize(13)
            });
            return button;
        }
        // Pad! depends on the row being hidden whenever Pad is null. Next and Edit are also passed
        // Refresh as a callback.
        _commands.AddArrangedSubview(Tool("Copy", "doc.on.doc", () => _actions.CopyAsync(Pad!)));
        _commands.AddArrangedSubview(Tool("Next", "arrow.clockwise", () => _actions.NextAsync(Pad!, Refresh)));
        _commands.AddArrangedSubview(Tool("Edit", "pencil", () => _actions.EditAsync(Pad!, Refresh)));
        _commands.AddArrangedSubview(Tool("Delete", "trash", () => _actions.DeleteAsync(Pad!)));

        // The empty handler is replaced below: setting Action and Target sends clicks to PopUpMenu
        // instead.
        var export = Tool("Export", "square.and.arrow.up", () => { });
        var menu = new NSMenu();
        menu.AddItem(new NSMenuItem("Export as QR Code", (_, _) => _actions.ExportQrAsync(Pad!)));
        menu.AddItem(new NSMenuItem("Export this pad as Aegis Vault JSON", (_, _) => _actions.ExportAegisAsync(Pad!)));
        menu.AddItem(new NSMenuItem("Export all pads as Aegis Vault JSON", (_, _) => _actions.ExportAllAegisAsync()));
        export.Menu = menu;
        export.Action = new Selector("popUpMenu:");   // pops up below on any click
        export.Target = this;
        _exportMenu = menu;
        _exportButton = export;
        _commands.AddArrangedSubview(export);
    }

    /// <summary>
    /// This selector name must match the Selector assigned to the Export button, or clicks will not
    /// reach this method.
    /// </summary>
    [Export("popUpMenu:")]
    private void PopUpMenu(NSObject sender) =>
        _exportMenu?.PopUpMenu(null, new CoreGraphics.CGPoint(0, _exportButton!.Bounds.Height + 4), _exportButton);

    /// <summary>
    /// Builds a logo mark beside the app name, a heading, and three fixed-width buttons that start
    /// the import actions.
    /// </summary>
    private void BuildWelcome()
    {
        var mark = new MarkView { TranslatesAutoresizingMaskIntoConstraints = false };
        mark.WidthAnchor.ConstraintEqualTo(48).Active = true;
        mark.HeightAnchor.ConstraintEqualTo(48).Active = true;
        var title = Brand.Label("Eldalia", NSFont.BoldSystemFontOfSize(28));
        var header = NSStackView.FromViews(new NSView[] { mark, title });
        header.Orientation = NSUserInterfaceLayoutOrientation.Horizontal;
        header.Spacing = 12;
        _welcome.AddArrangedSubview(header);
        _welcome.SetCustomSpacing(16, header);
        _welcome.AddArrangedSubview(Brand.Label("Add a One Time Pad", NSFont.SystemFontOfSize(20, NSFontWeight.Semibold)));
        _welcome.AddArrangedSubview(Brand.Label("Add a one-time pad from a provider.", null, Brand.Ink500));
        _welcome.AddArrangedSubview(AddButton("Add Pad From QR Code Image File", "qrcode", () => _actions.AddFromQrImageAsync()));
        _welcome.AddArrangedSubview(AddButton("Add Pad From Aegis JSON", "square.and.arrow.down", () => _actions.ImportAegisAsync()));
        _welcome.AddArrangedSubview(AddButton("Add Pad From Setup Key", "key", () => _actions.AddFromSetupKeyAsync()));
    }

    /// <summary>
    /// The fixed 340pt width makes the add buttons line up as a uniform column.
    /// </summary>
    private static NSButton AddButton(string title, string symbol, Action action)
    {
        var button = NSButton.CreateButton(title, NSImage.GetSystemSymbol(symbol, null)!, () => action());
        button.BezelStyle = NSBezelStyle.Rounded;
        button.ImagePosition = NSCellImagePosition.ImageLeading;
        button.ContentTintColor = Brand.Green700;
        button.Alignment = NSTextAlignment.Left;
        button.TranslatesAutoresizingMaskIntoConstraints = false;
        button.WidthAnchor.ConstraintEqualTo(340).Active = true;
        return button;
    }

    /// <summary>
    /// The unlock button awaits EnsureUnlockedAsync and calls Refresh only when it returns true, so
    /// a failed or cancelled unlock leaves the locked view in place.
    /// </summary>
    private void BuildLocked()
    {
        var icon = new NSImageView { Image = NSImage.GetSystemSymbol("lock.fill", null), ContentTintColor = Brand.Green700 };
        icon.TranslatesAutoresizingMaskIntoConstraints = false;
        icon.WidthAnchor.ConstraintEqualTo(40).Active = true;
        icon.HeightAnchor.ConstraintEqualTo(40).Active = true;
        var unlock = new BrandButton("Unlock with Touch ID", "touchid", BrandButton.Style.Primary,
            async () => { if (await _vaultLock.EnsureUnlockedAsync()) Refresh(); });
        unlock.TranslatesAutoresizingMaskIntoConstraints = false;
        unlock.WidthAnchor.ConstraintEqualTo(220).Active = true;
        _locked.AddArrangedSubview(icon);
        _locked.AddArrangedSubview(Brand.Label("Your one-time pads are locked", NSFont.SystemFontOfSize(20, NSFontWeight.Semibold)));
        _locked.AddArrangedSubview(Brand.Label("Unlock with Touch ID or your Mac password to view codes.", null, Brand.Ink500));
        _locked.AddArrangedSubview(unlock);
    }

    public void SetPad(OtpPad? pad)
    {
        Pad = pad;
        Refresh();
    }

    /// <summary>
    /// If locked, only the lock prompt shows. Otherwise, with no pad the welcome view shows, and
    /// with a pad the content and commands show.
    /// </summary>
    private void UpdateVisibility()
    {
        bool locked = _vaultLock.IsLocked;
        _locked.Hidden = !locked;
        _content.Hidden = locked || Pad == null;
        _welcome.Hidden = locked || Pad != null;
        _commands.Hidden = locked || Pad == null;
        // Hidden unless a pad is selected and it is HOTP. The whole row is already hidden while
        // locked.
        _next.Hidden = Pad is not { Type: OtpType.Hotp };
    }

    /// <summary>
    /// Called by SetPad, by a successful unlock, and as the callback for Next and Edit.
    /// </summary>
    public void Refresh()
    {
        UpdateVisibility();
        var pad = Pad;
        // With no pad only visibility changes; the labels keep their old text but stay hidden.
        if (pad == null) return;

        _title.StringValue = pad.AccountNameDisplay;
        _issuer.StringValue = _repository.GetIssuerDisplayName(pad.Issuer);
        _note.StringValue = pad.Note;
        _note.Hidden = string.IsNullOrWhiteSpace(pad.Note);
        _bar.Maximum = pad.Period;                    // the countdown strip only makes sense for time-based pads
        // Counter-based pads show no strip, and OnTick skips them.
        _countdown.Hidden = pad.Type != OtpType.Totp;
        RefreshCode();
        RefreshRemaining();
    }

    /// <summary>
    /// Every half second, time-based pads get a fresh code and remaining-time value, so a rollover
    /// appears within about half a second.
    /// </summary>
    private void OnTick()
    {
        if (Pad is { Type: OtpType.Totp })
        {
            RefreshCode();
            RefreshRemaining();
        }
    }

    /// <summary>
    /// Fills the code label from the repository secret through the generator, or with a message
    /// when no code can be produced.
    /// </summary>
    private void RefreshCode()
    {
        var pad = Pad;
        if (pad == null) return;
        // The secret is not read at all while the vault is locked.
        if (_vaultLock.IsLocked)
        {
            _code.StringValue = "Locked";
            return;
        }
        var secret = _repository.GetSecret(pad);
        // A null or empty secret, and any exception thrown by Generate, both give the same
        // re-import message.
        if (string.IsNullOrEmpty(secret))
        {
            _code.StringValue = "Invalid secret. Please delete and re-import.";
            return;
        }
        try
        {
            var code = _generator.Generate(pad, secret);
            // Splits the code at its midpoint for readability. For example, "123456" becomes "123
            // 456", and "1234567" becomes "123 4567" because 7 / 2 is 3. Codes shorter than two
            // characters are left as they are.
            _code.StringValue = code.Length < 2
                ? code
                : code[..(code.Length / 2)] + " " + code[(code.Length / 2)..];
        }
        catch
        {
            _code.StringValue = "Invalid secret. Please delete and re-import.";
        }
    }

    /// <summary>
    /// Puts the seconds remaining on the bar against the Maximum (the period) set in Refresh. For
    /// example, 12 of 30 fills 0.4 of the bar's width.
    /// </summary>
    private void RefreshRemaining()
    {
        var pad = Pad;
        if (pad == null || pad.Type != OtpType.Totp)
            return;
        int seconds = _generator.GetRemainingSeconds(pad);
        _bar.Value = seconds;
        _remaining.StringValue = $"Code changes in {seconds} seconds";
    }

    /// <summary>
    /// Invalidating the repeating timer stops it from calling OnTick after the view is disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) _tick.Invalidate();
        base.Dispose(disposing);
    }
}
