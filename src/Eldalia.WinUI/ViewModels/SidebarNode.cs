using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Eldalia.Core.Models;
using Eldalia.WinUI.Helpers;
using Microsoft.UI.Xaml.Media;

namespace Eldalia.WinUI.ViewModels;

/// <summary>
/// One row in the vault sidebar tree: a category, an issuer group, or an
/// account. Observable so the row can be renamed in place.
/// </summary>
public sealed partial class SidebarNode : ObservableObject
{
    /// <summary>Fires when an in-place rename is committed with a new title.</summary>
    public event Action<SidebarNode, string>? RenameCommitted;

    public SidebarLevel Level { get; init; }
    public string Issuer { get; init; } = string.Empty;
    public OtpPad? Pad { get; init; }

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private bool _isExpanded = true;

    public ObservableCollection<SidebarNode> Children { get; } = [];

    public bool IsCategory => Level == SidebarLevel.Category;
    public bool IsIssuer => Level == SidebarLevel.Issuer;
    public bool IsAccount => Level == SidebarLevel.Account;

    /// <summary>True for the two levels the user can rename.</summary>
    public bool CanRename => Level is SidebarLevel.Category or SidebarLevel.Issuer;

    /// <summary>The issuer's deterministic letter avatar; empty off issuer rows.</summary>
    public string Initials => IsIssuer ? IssuerAvatar.Initials(Title) : string.Empty;

    /// <summary>The issuer's deterministic avatar colour; an invisible brush off issuer rows.</summary>
    public Brush AvatarBrush => IsIssuer ? IssuerAvatar.BrushFor(Issuer) : new SolidColorBrush();

    public override string ToString() => Title;

    /// <summary>Start an in-place rename. No-op for account rows.</summary>
    public void BeginEdit()
    {
        if (CanRename)
            IsEditing = true;
    }

    /// <summary>
    /// Commit an in-place rename. A blank or unchanged title simply cancels;
    /// a real change raises <see cref="RenameCommitted"/>.
    /// </summary>
    public void CommitEdit(string newTitle)
    {
        IsEditing = false;
        newTitle = newTitle.Trim();
        if (string.IsNullOrEmpty(newTitle) || newTitle == Title)
            return;

        Title = newTitle;
        RenameCommitted?.Invoke(this, newTitle);
    }
}
