/*
 * Lists three sidebar levels, with default values Category 0, Issuer 1 and Account 2.
 */
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Eldalia.Mac.Ui;

public enum SidebarLevel
{
    Category,
    Issuer,
    Account,
}
