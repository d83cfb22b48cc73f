using Eldalia.Core.Services;

namespace Eldalia.WinUI.Services;

/// <summary>
/// <see cref="IVaultPrompts"/> implementation that shows the unlock messages as dialogs.
/// </summary>
public sealed class WindowsVaultPrompts : IVaultPrompts
{
    private readonly IDialogService _dialogs;

    /// <summary>
    /// Creates the prompts.
    /// </summary>
    /// <param name="dialogs">Hosts the message dialogs.</param>
    public WindowsVaultPrompts(IDialogService dialogs)
    {
        _dialogs = dialogs;
    }

    /// <summary>
    /// Tells the user Windows Hello is required to get at their pads.
    /// </summary>
    public Task ShowUnsupportedAsync() => _dialogs.ShowMessageAsync(
        "Windows Hello required",
        "Eldalia protects your one-time pads with Windows Hello. Set up Windows Hello " +
        "(PIN, fingerprint or face) in Settings > Accounts > Sign-in options, then try again.");

    /// <summary>
    /// Tells the user the unlock failed.
    /// </summary>
    public Task ShowFailedAsync() => _dialogs.ShowMessageAsync(
        "Unable to unlock",
        "Windows Hello could not unlock your one-time pads. If you reset Windows Hello, previously " +
        "stored secrets can no longer be decrypted and must be re-imported (for example from an Aegis export).");
}
