namespace Eldalia.WinUI.ViewModels;

/// <summary>
/// Which level of the accounts sidebar drilldown is currently shown.
/// </summary>
public enum SidebarLevel
{
    /// <summary>
    /// Top level: one card per account category.
    /// </summary>
    Category,

    /// <summary>
    /// Second level: the picked category's issuers.
    /// </summary>
    Issuer,

    /// <summary>
    /// Third level: one issuer's accounts.
    /// </summary>
    Account,
}
