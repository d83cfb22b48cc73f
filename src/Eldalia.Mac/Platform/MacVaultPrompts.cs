/*
 * Shows the two messages the vault key flow needs. One appears when this Mac cannot create a
 * Secure Enclave key. The other says the stored secrets can no longer be decrypted and must be
 * restored from Cloud Backup or re-imported. Each returns the message dialog's task, so callers
 * can await dismissal.
 */
using AppKit;
using Eldalia.Core.Services;

namespace Eldalia.Mac.Platform;

/// <summary>Vault recovery dialogs.</summary>
public sealed class MacVaultPrompts : IVaultPrompts
{
    public Task ShowUnsupportedAsync()
    {
        return Dialogs.MessageAsync(
            "Secure Enclave unavailable",
            "Eldalia protects your one-time pads with a key in this Mac's Secure Enclave, unlocked with Touch ID or your Mac password. " +
            "This Mac (or this build of the app) can't create one. Use a Mac with Apple silicon or a T2 chip and the signed app from vault-downloads.example.");
    }

    public Task ShowFailedAsync()
    {
        return Dialogs.MessageAsync(
            "Unable to unlock",
            "The key that protects your stored secrets could not be used, so they can no longer be decrypted. " +
            "Eldalia created a new key; restore your pads from Cloud Backup or re-import them (for example from an Aegis export).");
    }
}
