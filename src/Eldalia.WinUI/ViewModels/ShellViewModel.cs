/*
 * Keeps a two-category sidebar tree of one-time pads in step with the pad repository, and adds
 * pads from a setup key, a QR image or an Aegis export. The constructor subscribes to the
 * repository's Changed event, so each change rebuilds the whole tree and then shows the previously
 * selected pad again, found by its secret key. InitializeAsync has to run first: it loads the
 * pads, may loop on the welcome dialog, asks the vault lock to unlock, and starts secret pruning
 * without waiting for it. Each add command asks the vault lock to unlock first and returns quietly
 * if that fails, while sidebar renames are written back through the repository.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Eldalia.Core.Licensing;
using CommunityToolkit.Mvvm.Input;
using Eldalia.Core.CloudBackup;
using Eldalia.Core;
using Eldalia.Core.Models;
using Eldalia.Core.Models.Aegis;
using Eldalia.Core.Services;
using Eldalia.WinUI.Services;
using Eldalia.WinUI.Views.Dialogs;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace Eldalia.WinUI.ViewModels;

/// <summary>
/// Drives the sidebar tree, the import commands, and the selected detail. The pads come from
/// <see cref="IPadRepository"/>; <see cref="IVaultLockService"/> prompts for the master password when needed.
/// Shows a welcome on first launch while no license is stored.
/// </summary>
public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Titles of the two fixed category nodes; RebuildTree always creates both, even when one of
    /// them has no pads.
    /// </summary>
    private const string TotpCategory = "Time-based One Time Pads";
    private const string HotpCategory = "Counter-based One Time Pads";

    private readonly IPadRepository _repository;
    private readonly IAegisVaultService _aegis;
    private readonly IQrDecoder _qrDecoder;
    private readonly IFilePickerService _filePicker;
    private readonly IDialogService _dialogs;
    private readonly IVaultLockService _vaultLock;
    private readonly CloudBackupFlow _cloudBackup;
    private readonly ILicenseStore _licenseStore;

    /// <summary>
    /// Secret key of the pad shown in Detail, or null. It outlives a rebuild, so the same pad can
    /// be shown again after the tree's nodes are replaced.
    /// </summary>
    private string? _selectedKey;
    /// <summary>
    /// Set while RebuildTree clears and refills Categories, so SelectNode ignores any call that
    /// arrives while the nodes are being replaced.
    /// </summary>
    private bool _rebuilding;

    public ObservableCollection<SidebarNode> Categories { get; } = new();
    public ShellViewModel(IPadRepository repository, IAegisVaultService aegis, IQrDecoder qrDecoder, IFilePickerService filePicker, IDialogService dialogs, IVaultLockService vaultLock, CloudBackupFlow cloudBackup, ILicenseStore licenseStore, PadDetailViewModel detail)
    {
        _cloudBackup = cloudBackup;
        _licenseStore = licenseStore;
        _vaultLock = vaultLock;
        // Reads the current state once, then follows StateChanged so IsLocked stays current.
        IsLocked = vaultLock.IsLocked;
        _vaultLock.StateChanged += () => IsLocked = _vaultLock.IsLocked;
        _repository = repository;
        _aegis = aegis;
        _qrDecoder = qrDecoder;
        _filePicker = filePicker;
        _dialogs = dialogs;
        Detail = detail;
        // Any repository change rebuilds the tree from scratch instead of patching single nodes.
        _repository.Changed += (_, _) => RebuildTree();
        // Closing the detail also clears the remembered key, so a later rebuild does not reopen
        // the pad.
        Detail.CloseRequested += () => { _selectedKey = null; Detail.SetPad(null); };
    }
    /// <summary>True once there are any pads.</summary>
    [ObservableProperty]
    public partial bool HasAnyPads { get; set; }
    public PadDetailViewModel Detail { get; }
    [ObservableProperty]
    public partial bool IsLocked { get; set; }
    /// <summary>Loads the pads, shows the welcome if it is due, then asks for the master password.</summary>
    public async Task InitializeAsync()
    {
        await _repository.LoadAsync();
        // The welcome appears only when it was never marked as shown and no license is stored, and
        // it comes before the unlock prompt.
        if (!SettingsStore.WelcomeShown && _licenseStore.Load() is null)
        {
            await ShowWelcomeAsync();
        }
        await _vaultLock.EnsureUnlockedAsync();
        // Not awaited: the prune runs in the background, and its own catch keeps a failure from
        // surfacing here.
        PruneOrphanedSecretsAsync();
    }
    private async Task ShowWelcomeAsync()
    {
        // Loops until sign-in completes or some other choice is made. Sign-up opens the sign-up
        // link and then shows the welcome again.
        while (true)
        {
            var welcome = new WelcomeDialog();
            await _dialogs.ShowAsync(welcome);
            switch (welcome.Choice)
            {
                case WelcomeChoice.SignIn:
                    // A completed sign-in ends the welcome; if the user cancels the sign-in instead,
                    // show the welcome again.
                    if (await _cloudBackup.SignInAndOfferRestoreAsync())
                    {
                        SettingsStore.WelcomeShown = true;
                        return;
                    }
                    break;
                case WelcomeChoice.SignUp:
                    await Windows.System.Launcher.LaunchUriAsync(new Uri("https://customer.example/Signup/SIGNUP_ID_PLACEHOLDER"));
                    break;
                // Any choice other than sign-in or sign-up marks the welcome as shown, so it does
                // not appear on later launches.
                default:
                    SettingsStore.WelcomeShown = true;
                    return;
            }
        }
    }
    /// <summary>Prompts for the master password — deferred from launch — so the vault and pads can be used.</summary>
    [RelayCommand]
    private async Task UnlockAsync()
    {
        // Setting the same pad again after a successful unlock lets the detail reload it now that
        // the vault is open.
        if (await _vaultLock.EnsureUnlockedAsync() && Detail.Pad is not null)
        {
            Detail.SetPad(Detail.Pad);
        }
    }
    /// <summary>
    /// Prunes orphaned secrets from the repository. Best effort; runs fire-and-forget after load.
    /// </summary>
    private async Task PruneOrphanedSecretsAsync()
    {
        try
        {
            await _repository.PruneOrphanedSecretsAsync();
        }
        catch
        {
            // Best effort; the next launch prunes again.
        }
    }
    /// <summary>
    /// Only account nodes that carry a pad change the detail. Null, category and issuer nodes, and
    /// calls made during a rebuild leave the current detail as it is.
    /// </summary>
    public void SelectNode(SidebarNode? node)
    {
        if (_rebuilding || node is null || !node.IsAccount || node.Pad is null)
        {
            return;
        }
        _selectedKey = node.Pad.SecretKey;
        Detail.SetPad(node.Pad);
    }
    private void RebuildTree()
    {
        _rebuilding = true;
        Categories.Clear();
        var time = new SidebarNode { Level = SidebarLevel.Category, Title = TotpCategory };
        var counter = new SidebarNode { Level = SidebarLevel.Category, Title = HotpCategory };
        BuildCategory(time, OtpType.Totp);
        BuildCategory(counter, OtpType.Hotp);
        Categories.Add(time);
        Categories.Add(counter);
        // Counts pads of every type, not only those placed in the two categories.
        HasAnyPads = _repository.Pads.Count > 0;
        _rebuilding = false;
        // Looks up the remembered pad by secret key in the fresh list. If it is gone, for example
        // after a deletion, both the detail and the key are cleared.
        if (_selectedKey is not null)
        {
            var reselect = _repository.Pads.FirstOrDefault(p => p.SecretKey == _selectedKey);
            if (reselect is not null)
            {
                Detail.SetPad(reselect);
            }
            else
            {
                _selectedKey = null;
                Detail.SetPad(null);
            }
        }
    }
    /// <summary>
    /// Groups pads of one type under one issuer node per distinct Issuer, sorted
    /// case-insensitively. The dictionary compares case-sensitively, so pads with issuers "github"
    /// and "GitHub" sort next to each other but still get two issuer nodes. Within an issuer, pads
    /// keep repository order because OrderBy is stable.
    /// </summary>
    private void BuildCategory(SidebarNode category, OtpType type)
    {
        var issuers = new Dictionary<string, SidebarNode>();
        foreach (var pad in _repository.Pads.Where(p => p.Type == type).OrderBy(p => p.Issuer, StringComparer.OrdinalIgnoreCase))
        {
            if (!issuers.TryGetValue(pad.Issuer, out var issuerNode))
            {
                issuerNode = new SidebarNode { Level = SidebarLevel.Issuer, Issuer = pad.Issuer, Title = _repository.GetIssuerDisplayName(pad.Issuer) };
                // An issuer rename stores a display name keyed by the raw Issuer; the pads' Issuer
                // values stay unchanged.
                issuerNode.RenameCommitted += OnIssuerRenamed;
                issuers[pad.Issuer] = issuerNode;
                category.Children.Add(issuerNode);
            }
            // Account nodes show AccountNameDisplay, which renames edit, while AccountName keeps
            // its value.
            var accountNode = new SidebarNode { Level = SidebarLevel.Account, Issuer = pad.Issuer, Pad = pad, Title = pad.AccountNameDisplay };
            accountNode.RenameCommitted += OnAccountRenamed;
            issuerNode.Children.Add(accountNode);
        }
    }
    private async void OnIssuerRenamed(SidebarNode node, string newName)
    {
        await _repository.SetIssuerDisplayNameAsync(node.Issuer, newName);
    }
    private async void OnAccountRenamed(SidebarNode node, string newName)
    {
        if (node.Pad is null)
        {
            return;
        }
        // The pad is changed in place before the save, so the node's pad already holds the new
        // name while the save runs.
        node.Pad.AccountNameDisplay = newName;
        await _repository.SaveAsync(node.Pad);
    }
    /// <summary>Opens the cloud backup page.</summary>
    [RelayCommand]
    private Task OpenCloudBackupAsync()
    {
        return _cloudBackup.ShowAsync();
    }
    [RelayCommand]
    private async Task AddFromSetupKeyAsync()
    {
        // Adding needs an unlocked vault; if unlocking does not succeed, the command ends without
        // any message.
        if (!await _vaultLock.EnsureUnlockedAsync())
        {
            return;
        }
        var dialog = new SetupKeyDialog();
        if (await _dialogs.ShowAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }
        // The dialog supplies only the key and names, so the pad gets fixed TOTP defaults: SHA-1,
        // 6 digits, 30-second period.
        var pad = new OtpPad
        {
            Type = OtpType.Totp,
            Issuer = dialog.IssuerName,
            AccountName = dialog.AccountName,
            AccountNameDisplay = dialog.AccountName,
            Note = dialog.Note,
            Algorithm = OtpAlgorithm.Sha1,
            Digits = 6,
            Period = 30
        };
        // The secret is passed separately to the repository rather than set on the pad.
        await _repository.AddAsync(pad, dialog.SetupKey);
    }
    /// <summary>Decodes a QR image and adds the otpauth pad inside.</summary>
    [RelayCommand]
    private async Task AddFromQrImageAsync()
    {
        if (!await _vaultLock.EnsureUnlockedAsync())
        {
            return;
        }
        var file = await _filePicker.PickOpenAsync(".png", ".jpg", ".jpeg", ".bmp", ".gif");
        if (file is null)
        {
            return;
        }
        var bytes = await ReadAllBytesAsync(file);
        string? uri;
        // A decoder exception is treated like an image without a code, so both cases show the same
        // message.
        try
        {
            uri = await _qrDecoder.DecodeAsync(bytes);
        }
        catch
        {
            uri = null;
        }
        if (string.IsNullOrEmpty(uri))
        {
            await _dialogs.ShowMessageAsync("No QR code found", "The selected image did not contain a readable QR code.");
            return;
        }
        // A value that decodes but is not a valid otpauth setup code is a user error, not a crash.
        try
        {
            // Only FormatException is caught here, so other exceptions from parsing or adding
            // propagate to the caller.
            var (pad, secret) = OtpAuthUri.Parse(uri);
            await _repository.AddAsync(pad, secret);
        }
        catch (FormatException)
        {
            await _dialogs.ShowMessageAsync("Unsupported QR code", "The QR code is not a valid otpauth setup code.");
        }
    }
    /// <summary>Imports an Aegis vault export — encrypted with a password, or plain JSON.</summary>
    [RelayCommand]
    private async Task AddFromAegisAsync()
    {
        if (!await _vaultLock.EnsureUnlockedAsync())
        {
            return;
        }
        var file = await _filePicker.PickOpenAsync(".json");
        if (file is null)
        {
            return;
        }
        var json = await FileIO.ReadTextAsync(file);
        bool encrypted;
        // If IsEncrypted throws, the text is reported as not being an Aegis vault before any
        // progress dialog is shown.
        try
        {
            encrypted = _aegis.IsEncrypted(json);
        }
        catch
        {
            await _dialogs.ShowMessageAsync("Invalid file", "The selected file is not a valid Aegis vault.");
            return;
        }
        var progress = new ImportProgressDialog("Import Aegis Vault");
        _dialogs.Prepare(progress);
        IReadOnlyList<AegisEntry>? parsed;
        if (encrypted)
        {
            // On the encrypted path, UnlockAsync opens the progress dialog itself, and only after
            // a password is entered.
            parsed = await UnlockAsync(json, progress);
            if (parsed is null)
            {
                return; // user cancelled the password prompt
            }
        }
        else
        {
            // Started without awaiting so reading can go on while the dialog is open; Task.Run
            // keeps the parsing off the calling thread.
            progress.ShowAsync();
            progress.ShowIndeterminate("Reading vault…");
            try
            {
                parsed = await Task.Run(() => _aegis.ReadUnencrypted(json));
            }
            catch
            {
                progress.Hide();
                await _dialogs.ShowMessageAsync("Invalid file", "The selected file is not a valid Aegis vault.");
                return;
            }
        }
        // On both paths the progress dialog is open at this point, and finally closes it even when
        // storing throws.
        try
        {
            await StoreEntriesAsync(parsed, progress);
        }
        finally
        {
            progress.Hide();
        }
    }
    /// <summary>Unlocks an encrypted vault, reprompting until the password fits.</summary>
    private async Task<IReadOnlyList<AegisEntry>?> UnlockAsync(string json, ImportProgressDialog progress)
    {
        while (true)
        {
            var dialog = new AegisUnlockDialog();
            if (await _dialogs.ShowAsync(dialog) != ContentDialogResult.Primary)
            {
                return null;
            }

            progress.ShowAsync();
            progress.ShowIndeterminate("Unlocking vault…");
            var password = dialog.Password;
            var entries = await Task.Run(() => _aegis.Decrypt(json, password));
            if (entries is not null)
            {
                return entries;
            }

            progress.Hide();
            await _dialogs.ShowMessageAsync("Unable to unlock", "That password did not unlock the vault. Please try again.");
        }
    }
    private async Task StoreEntriesAsync(IReadOnlyList<AegisEntry> entries, ImportProgressDialog progress)
    {
        // Each entry maps to a pad and its secret, and the total is fixed up front. When
        // AddRangeAsync reports 3 of 10 entries done, the dialog reads "Importing 3 of 10…".
        // Progress<int> runs its callback on the context captured when it was created.
        var pads = entries.Select(AegisEntryMapper.ToPad).Select(r => (r.Pad, r.Secret)).ToList();
        var total = pads.Count;
        progress.ReportProgress(0, total, $"Importing 0 of {total}…");
        var reporter = new Progress<int>(done => progress.ReportProgress(done, total, $"Importing {done} of {total}…"));
        await _repository.AddRangeAsync(pads, reporter);
    }
    private static async Task<byte[]> ReadAllBytesAsync(StorageFile file)
    {
        var buffer = await FileIO.ReadBufferAsync(file);
        // Copies the whole buffer into a new byte array, which is the form the QR decoder takes.
        Windows.Security.Cryptography.CryptographicBuffer.CopyToByteArray(buffer, out var bytes);
        return bytes;
    }
}
