/*
 * Adds, copies, advances, edits, deletes and exports one-time pads by showing dialogs through
 * Dialogs and FilePanels, then passing the results to the pad repository, the OTP and QR services,
 * the Aegis vault service and the clipboard. Most actions first await
 * vaultLock.EnsureUnlockedAsync and quietly return when it yields false. Secrets never sit on
 * OtpPad itself: they go to repository.AddAsync or AddRangeAsync with the pad and come back
 * through repository.GetSecret. Null pads and cancelled dialogs end an action without changing
 * anything.
 */
using Eldalia.Core.Models;
using Eldalia.Core.Models.Aegis;
using Eldalia.Core.Services;
using Eldalia.Mac.Platform;

namespace Eldalia.Mac.Ui;

/// <summary>Everything a pad can do besides watching a code tick over: adding one
/// (from a setup key or a QR image, or a whole Aegis vault), copying its code,
/// advancing an HOTP pad, editing and deleting it, and exporting the secret.
/// Pure actions — no view wiring lives here, the view supplies the callbacks.</summary>
public sealed class PadActions(
    IPadRepository repository,
    IVaultLockService vaultLock,
    IOtpGenerator generator,
    IQrEncoder qrEncoder,
    IQrDecoder qrDecoder,
    IAegisVaultService aegis,
    IClipboardService clipboard)
{
    public async Task AddFromSetupKeyAsync()
    {
        if (!await vaultLock.EnsureUnlockedAsync())
            return;
        // The validator returns an error message while issuer, account name or setup key is blank,
        // and null once all three are filled in. A null result from FormAsync means nothing was
        // entered, so the method returns.
        var values = await Dialogs.FormAsync(
            "Add from setup key",
            "Enter the details from the service's setup page.",
            "Save",
            new[]
            {
                new FormField("Issuer name"),
                new FormField("Account name"),
                new FormField("Setup key (base32)"),
                new FormField("Note"),
            },
            v => string.IsNullOrWhiteSpace(v[0]) || string.IsNullOrWhiteSpace(v[1]) || string.IsNullOrWhiteSpace(v[2])
                ? "Issuer, account name and setup key are required." : null);
        if (values is null)
            return;
        // The form asks for none of type, algorithm, digits or period, so every pad added this way
        // is TOTP with SHA-1, 6 digits and a 30-second period. Issuer and account name are
        // trimmed, but the note is stored as typed.
        var pad = new OtpPad
        {
            Type = OtpType.Totp,
            Issuer = values[0].Trim(),
            AccountName = values[1].Trim(),
            AccountNameDisplay = values[1].Trim(),
            Note = values[3],
            Algorithm = OtpAlgorithm.Sha1,
            Digits = 6,
            Period = 30,
        };
        // Only spaces are taken out of the key, so a key typed in groups such as "ab cd" is stored
        // as "abcd".
        await repository.AddAsync(pad, values[2].Replace(" ", string.Empty));
    }

    public async Task AddFromQrImageAsync()
    {
        if (!await vaultLock.EnsureUnlockedAsync())
            return;
        var path = await FilePanels.PickOpenAsync(new[] { "png", "jpg", "jpeg", "bmp", "gif", "heic", "tiff" });
        if (path is null)
            return;
        string? uri;
        try
        {
            // An exception from reading the file or from decoding it leaves uri null, so the user
            // sees the same "No QR code found" message in both cases.
            uri = await qrDecoder.DecodeAsync(await File.ReadAllBytesAsync(path));
        }
        catch
        {
            uri = null;
        }
        if (string.IsNullOrEmpty(uri))
        {
            await Dialogs.MessageAsync("No QR code found", "The selected image did not contain a readable QR code.");
            return;
        }
        try
        {
            // Only a FormatException from parsing is caught and shown as an unsupported code.
            var (pad, secret) = OtpAuthUri.Parse(uri);
            await repository.AddAsync(pad, secret);
        }
        catch (FormatException)
        {
            await Dialogs.MessageAsync("Unsupported QR code", "The QR code is not a valid otpauth setup code.");
        }
    }

    public async Task ImportAegisAsync()
    {
        if (!await vaultLock.EnsureUnlockedAsync())
            return;
        var path = await FilePanels.PickOpenAsync(new[] { "json" });
        if (path is null)
            return;
        var json = await File.ReadAllTextAsync(path);
        bool encrypted;
        try
        {
            // If IsEncrypted throws, the file is reported as invalid before any password is
            // requested.
            encrypted = aegis.IsEncrypted(json);
        }
        catch
        {
            await Dialogs.MessageAsync("Invalid file", "The selected file is not a valid Aegis vault.");
            return;
        }
        IReadOnlyList<AegisEntry>? entries;
        if (encrypted)
        {
            entries = await UnlockAsync(json);
            if (entries is null)
                return;
        }
        else
        {
            try
            {
                // Task.Run moves the parsing off the calling thread while BusyAsync shows the
                // progress text. Any exception it raises is reported as an invalid file.
                entries = await Dialogs.BusyAsync(
                    "Import Aegis Vault", "Reading vault…",
                    () => Task.Run<IReadOnlyList<AegisEntry>>(() => aegis.ReadUnencrypted(json)));
            }
            catch
            {
                await Dialogs.MessageAsync("Invalid file", "The selected file is not a valid Aegis vault.");
                return;
            }
        }
        // The mapper pairs each pad with its secret, and the pairs become the tuples that
        // AddRangeAsync takes.
        var items = entries.Select(AegisEntryMapper.ToPad)
            .Select(r => (r.Pad, r.Secret))
            .ToList();
        // items.Count is the total for the progress dialog, and AddRangeAsync reports its progress
        // against that total.
        await Dialogs.ProgressAsync("Import Aegis Vault", "Importing", items.Count, progress => repository.AddRangeAsync(items, progress));
    }

    /// <summary>Asks for the vault's password again until it unlocks the vault
    /// or the user cancels.</summary>
    private async Task<IReadOnlyList<AegisEntry>?> UnlockAsync(string json)
    {
        // A null result from Decrypt counts as a wrong password, so the loop asks again. It ends
        // only when entries come back or the password dialog is cancelled.
        while (true)
        {
            var password = await Dialogs.PasswordAsync("Unlock Aegis vault", "Enter the vault's password.", "Unlock", false);
            if (password is null)
                return null;
            var entries = await Dialogs.BusyAsync(
                "Import Aegis Vault", "Unlocking vault…",
                () => Task.Run<IReadOnlyList<AegisEntry>?>(() => aegis.Decrypt(json, password)));
            if (entries is not null)
                return entries;
            await Dialogs.MessageAsync("Unable to unlock", "That password did not unlock the vault. Please try again.");
        }
    }

    /// <summary>
    /// ToArray takes a snapshot of the pads, so the export works on a fixed list.
    /// </summary>
    public Task ExportAllAegisAsync() => ExportAegisAsync(repository.Pads.ToArray());

    /// <summary>
    /// A null pad turns into an empty list, and ExportAegisAsync then returns straight away because
    /// Count is 0.
    /// </summary>
    public Task ExportAegisAsync(OtpPad pad) => ExportAegisAsync(pad is null ? [] : [pad]);

    private async Task ExportAegisAsync(IReadOnlyList<OtpPad> pads)
    {
        if (pads.Count == 0 || !await vaultLock.EnsureUnlockedAsync())
            return;
        // allowEmpty is true here, so an empty password goes through to ExportEncrypted.
        // UnlockAsync passes false instead.
        var password = await Dialogs.PasswordAsync(
            "Export Aegis vault",
            "Choose a password to encrypt the exported vault. You'll need it to import the file again.",
            "Export", allowEmpty: true);
        if (password is null)
            return;
        // The vault may have locked again while the password dialog was open.
        if (!await vaultLock.EnsureUnlockedAsync())
            return;
        var entries = new List<AegisEntry>();
        foreach (var pad in pads)
        {
            // Pads without a stored secret are left out. If 3 pads are passed and one has no
            // secret, the file holds 2 entries.
            var secret = repository.GetSecret(pad);
            if (!string.IsNullOrEmpty(secret))
                entries.Add(AegisEntryMapper.FromPad(pad, secret));
        }
        // The vault is encrypted before the save location is chosen, so cancelling the save panel
        // throws the encrypted JSON away.
        var json = await Dialogs.BusyAsync(
            "Export Aegis Vault", "Encrypting vault…",
            () => Task.Run(() => aegis.ExportEncrypted(entries, password)));
        var path = await FilePanels.PickSaveAsync("aegis-vault.json", "json");
        if (path is not null)
            await File.WriteAllTextAsync(path, json);
    }

    public async Task CopyAsync(OtpPad pad)
    {
        if (pad is null || !await vaultLock.EnsureUnlockedAsync())
            return;
        // The code is generated when the clipboard is read, so a pasted code is current.
        clipboard.SetTextProvider(() =>
        {
            var secret = repository.GetSecret(pad);
            return string.IsNullOrEmpty(secret) ? string.Empty : generator.Generate(pad, secret);
        });
    }

    public async Task NextAsync(OtpPad pad, Action refresh)
    {
        // Only HOTP pads advance, because a TOTP code follows the clock and has no counter to
        // move.
        if (pad is not null && pad.Type == OtpType.Hotp && await vaultLock.EnsureUnlockedAsync())
        {
            // The counter is bumped, saved and then the view is refreshed, so a counter of 5 is
            // stored as 6 before the new code is shown.
            pad.Counter++;
            await repository.SaveAsync(pad);
            refresh();
        }
    }

    public async Task EditAsync(OtpPad pad, Action refresh)
    {
        if (pad is null)
            return;
        // Counter is only exposed for HOTP pads — editing it on a TOTP pad would
        // persist a meaningless value that never changes what's generated.
        var fields = pad.Type == OtpType.Hotp
            ? new[]
            {
                new FormField("Account name", Initial: pad.AccountNameDisplay),
                new FormField("Note", Initial: pad.Note),
                new FormField("Counter", Initial: pad.Counter.ToString()),
            }
            : new[]
            {
                new FormField("Account name", Initial: pad.AccountNameDisplay),
                new FormField("Note", Initial: pad.Note),
            };
        // The counter check runs only when v.Length is more than 2, which happens only with the
        // HOTP form. "12" passes, while "abc" shows "Counter must be a number."
        var values = await Dialogs.FormAsync(
            "Edit one-time pad",
            "Change how this pad is shown.",
            "Save",
            fields,
            v => string.IsNullOrWhiteSpace(v[0]) ? "Account name is required."
                : v.Length > 2 && !long.TryParse(v[2], out _) ? "Counter must be a number." : null);
        if (values is null)
            return;
        pad.AccountNameDisplay = values[0].Trim();
        pad.Note = values[1];
        if (values.Length > 2)
            pad.Counter = long.Parse(values[2]);
        await repository.SaveAsync(pad);
        refresh();
    }

    public async Task DeleteAsync(OtpPad pad)
    {
        // The pad's display name goes into the confirmation text. The repository removes the pad
        // only after the user confirms.
        if (pad is not null &&
            await Dialogs.ConfirmAsync(
                "Delete one-time pad?",
                $"This will permanently remove \"{pad.AccountNameDisplay}\" and its secret.",
                "Delete"))
        {
            await repository.RemoveAsync(pad);
        }
    }

    public async Task ExportQrAsync(OtpPad pad)
    {
        if (pad is null || !await vaultLock.EnsureUnlockedAsync())
            return;
        var secret = repository.GetSecret(pad);
        if (string.IsNullOrEmpty(secret))
            return;
        // The pad and its secret are built back into an otpauth URI, encoded as PNG bytes, and
        // shown in a 260×260 image view inside the alert.
        var png = qrEncoder.EncodePng(OtpAuthUri.Build(pad, secret), 10);
        using var image = new AppKit.NSImage(Foundation.NSData.FromArray(png));
        var imageView = new AppKit.NSImageView(new CoreGraphics.CGRect(0, 0, 260, 260)) { Image = image };
        // The using declarations free the image and the alert once Dialogs.RunAsync has finished
        // and the method returns.
        using var alert = new AppKit.NSAlert
        {
            MessageText = pad.AccountNameDisplay,
            InformativeText = "Scan this with another authenticator. Anyone who sees it can generate your codes.",
            AccessoryView = imageView,
        };
        alert.AddButton("Done");
        await Dialogs.RunAsync(alert);
    }
}
