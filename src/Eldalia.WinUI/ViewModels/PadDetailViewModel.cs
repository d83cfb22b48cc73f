/*
 * Backs a detail pane for one one-time pad, showing its current code, a countdown for time-based
 * pads, and commands to copy, advance, edit, delete and export it. SetPad loads a pad and fills
 * every display property, and OnTick, driven by the shared OtpTickService, refreshes the code and
 * remaining time for time-based pads. Vault lock changes are pushed in through StateChanged so the
 * code switches to "Locked" without waiting for a tick. Commands that reveal a secret first await
 * EnsureUnlockedAsync, and secrets are fetched from the repository only when needed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Eldalia.Core.Models;
using Eldalia.Core.Models.Aegis;
using Eldalia.Core.Services;
using Eldalia.WinUI.Services;
using Eldalia.WinUI.Views.Dialogs;
using Microsoft.UI.Xaml.Controls;

namespace Eldalia.WinUI.ViewModels;

public sealed partial class PadDetailViewModel : ObservableObject
{
    private readonly IPadRepository _repository;
    private readonly IOtpGenerator _generator;
    private readonly IClipboardService _clipboard;
    private readonly IDialogService _dialogs;
    private readonly IAegisVaultService _aegis;
    private readonly IFilePickerService _filePicker;
    private readonly IQrEncoder _qrEncoder;
    private readonly OtpTickService _tick;
    private readonly IVaultLockService _vaultLock;

    public PadDetailViewModel(
        IPadRepository repository,
        IOtpGenerator generator,
        IClipboardService clipboard,
        IDialogService dialogs,
        IAegisVaultService aegis,
        IFilePickerService filePicker,
        IQrEncoder qrEncoder,
        OtpTickService tick,
        IVaultLockService vaultLock)
    {
        _vaultLock = vaultLock;
        IsLocked = _vaultLock.IsLocked;
        // The handler updates IsLocked and recomputes the code at once; with no pad loaded,
        // RefreshCode returns early, so this is harmless before SetPad.
        _vaultLock.StateChanged += () => { IsLocked = _vaultLock.IsLocked; RefreshCode(); };
        _repository = repository;
        _generator = generator;
        _clipboard = clipboard;
        _dialogs = dialogs;
        _aegis = aegis;
        _filePicker = filePicker;
        _qrEncoder = qrEncoder;
        _tick = tick;
        // Every tick calls OnTick, which ignores ticks unless a time-based pad is loaded.
        _tick.Tick += OnTick;
    }

    public event Action? CloseRequested;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCountdown))]
    private bool _isTotp;

    /// <summary>
    /// Hidden while locked, so the countdown never runs beside a "Locked" placeholder.
    /// </summary>
    public bool ShowCountdown => IsTotp && !IsLocked;

    [ObservableProperty]
    private bool _hasPad;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCountdown))]
    private bool _isLocked;

    [ObservableProperty]
    private string _accountTitle = string.Empty;

    [ObservableProperty]
    private string _issuerSubtitle = string.Empty;

    [ObservableProperty]
    private string _code = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNote))]
    private string _note = string.Empty;

    public bool HasNote => !string.IsNullOrWhiteSpace(Note);

    [ObservableProperty]
    private string _remainingText = string.Empty;

    [ObservableProperty]
    private double _progressValue;

    /// <summary>
    /// Stays at 30 until SetPad replaces it with the pad's Period.
    /// </summary>
    [ObservableProperty]
    private double _progressMaximum = 30.0;

    public OtpPad? Pad { get; private set; }

    /// <summary>
    /// A null pad clears the text fields and returns; otherwise the display fields are filled
    /// before the code and countdown are computed from the new pad.
    /// </summary>
    public void SetPad(OtpPad? pad)
    {
        Pad = pad;
        HasPad = pad is not null;

        if (pad is null)
        {
            Code = string.Empty;
            AccountTitle = string.Empty;
            IssuerSubtitle = string.Empty;
            Note = string.Empty;
            return;
        }

        IsTotp = pad.Type == OtpType.Totp;
        AccountTitle = pad.AccountNameDisplay;
        // The issuer shown comes from the repository rather than straight from the pad.
        IssuerSubtitle = _repository.GetIssuerDisplayName(pad.Issuer);
        Note = pad.Note;
        ProgressMaximum = pad.Period;

        RefreshCode();
        RefreshRemaining();
    }

    private void OnTick()
    {
        if (Pad is null || !IsTotp)
        {
            return;
        }

        RefreshCode();
        RefreshRemaining();
    }

    /// <summary>
    /// A pad with no secret, or one whose generation throws, shows the same re-import message in
    /// place of digits.
    /// </summary>
    private void RefreshCode()
    {
        if (Pad is null)
        {
            return;
        }

        // Checked before reading the secret, so nothing is fetched from the repository while
        // locked.
        if (_vaultLock.IsLocked)
        {
            Code = "Locked";
            return;
        }

        var secret = _repository.GetSecret(Pad);
        if (string.IsNullOrEmpty(secret))
        {
            Code = "Invalid secret. Please delete and re-import.";
            return;
        }

        try
        {
            Code = GroupDigits(_generator.Generate(Pad, secret));
        }
        catch
        {
            Code = "Invalid secret. Please delete and re-import.";
        }
    }

    /// <summary>
    /// Hotp pads keep their last ProgressValue and RemainingText, because this returns early for
    /// them.
    /// </summary>
    private void RefreshRemaining()
    {
        if (Pad is null || !IsTotp)
        {
            return;
        }

        var remaining = _generator.GetRemainingSeconds(Pad);
        ProgressValue = remaining;
        RemainingText = $"Code changes in {remaining} seconds";
    }

    /// <summary>
    /// Splits the code at half its length, rounded down, so "123456" becomes "123 456" and "12345"
    /// becomes "12 345"; codes shorter than two characters are returned unchanged.
    /// </summary>
    private static string GroupDigits(string code)
    {
        if (code.Length < 2)
        {
            return code;
        }

        var mid = code.Length / 2;
        return code[..mid] + " " + code[mid..];
    }

    [RelayCommand]
    private async Task CopyAsync()
    {
        if (Pad is null || !await _vaultLock.EnsureUnlockedAsync()) { return; }

        // The delegate captures this local rather than the property, so a later SetPad does not
        // change which pad it reads; the code is computed only when the delegate is called.
        var pad = Pad;
        _clipboard.SetTextProvider(() =>
        {
            var s = _repository.GetSecret(pad);
            // The copied text is the raw code without the space added by GroupDigits.
            return string.IsNullOrEmpty(s) ? string.Empty : _generator.Generate(pad, s);
        });
    }

    [RelayCommand]
    private async Task NextAsync()
    {
        if (Pad is null || Pad.Type != OtpType.Hotp || !await _vaultLock.EnsureUnlockedAsync())
        {
            return;
        }

        // The counter is raised and saved before the refresh, so the displayed code is the one for
        // the new counter value.
        Pad.Counter += 1;
        await _repository.SaveAsync(Pad);
        RefreshCode();
    }

    [RelayCommand]
    private async Task EditAsync()
    {
        if (Pad is null)
        {
            return;
        }

        var dialog = new EditPadDialog(Pad);
        var result = await _dialogs.ShowAsync(dialog);
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        dialog.ApplyTo(Pad);
        await _repository.SaveAsync(Pad);
        // Reloading through SetPad refreshes the title, issuer, note, period and code from the
        // edited pad.
        SetPad(Pad);
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (Pad is null)
        {
            return;
        }

        var dialog = new ContentDialog
        {
            Title = "Delete one-time pad?",
            Content = $"This will permanently remove \"{Pad.AccountNameDisplay}\" and its secret.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };

        var result = await _dialogs.ShowAsync(dialog);
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        await _repository.RemoveAsync(Pad);
        // The view model does not clear Pad here; closing the pane is left to the CloseRequested
        // subscriber.
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private async Task ExportQrAsync()
    {
        if (Pad is null || !await _vaultLock.EnsureUnlockedAsync())
        {
            return;
        }

        var secret = _repository.GetSecret(Pad);
        // Without a secret, the export ends silently with no dialog.
        if (string.IsNullOrEmpty(secret))
        {
            return;
        }

        var uri = OtpAuthUri.Build(Pad, secret);
        var png = _qrEncoder.EncodePng(uri, pixelsPerModule: 10);
        var dialog = await QrExportDialog.CreateAsync(Pad.AccountNameDisplay, png);
        await _dialogs.ShowAsync(dialog);
    }

    [RelayCommand]
    private Task ExportThisAegisAsync() => ExportAegisAsync([Pad!]);

    [RelayCommand]
    private Task ExportAllAegisAsync() => ExportAegisAsync(_repository.Pads.ToArray());

    /// <summary>
    /// An empty list returns before any unlock prompt or dialog.
    /// </summary>
    private async Task ExportAegisAsync(IReadOnlyList<OtpPad> pads)
    {
        if (pads.Count == 0)
        {
            return;
        }

        if (!await _vaultLock.EnsureUnlockedAsync())
        {
            return;
        }

        var passwordDialog = new CreateAegisPasswordDialog();
        var result = await _dialogs.ShowAsync(passwordDialog);
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        // Unlock is checked again because the vault can lock while the password dialog is open.
        if (!await _vaultLock.EnsureUnlockedAsync())
        {
            return;
        }

        var entries = new List<AegisEntry>();
        foreach (var pad in pads)
        {
            var secret = _repository.GetSecret(pad);
            // Pads with no stored secret are skipped, so the exported vault can hold fewer entries
            // than were passed in.
            if (!string.IsNullOrEmpty(secret))
            {
                entries.Add(AegisEntryMapper.FromPad(pad, secret));
            }
        }

        var password = passwordDialog.Password;
        var progress = new ImportProgressDialog("Export Aegis Vault");
        _dialogs.Prepare(progress);
        // The progress dialog is not awaited, so the encryption below runs while it is on screen.
        _ = progress.ShowAsync();
        progress.ShowIndeterminate("Encrypting vault…");

        string json;
        try
        {
            // Encryption runs on a worker thread to keep the UI responsive; the finally block
            // hides the progress dialog even if it throws.
            json = await Task.Run(() => _aegis.ExportEncrypted(entries, password));
        }
        finally
        {
            progress.Hide();
        }

        var file = await _filePicker.PickSaveAsync("aegis-vault.json", "Aegis Vault JSON", ".json");
        // A null file means the save picker was cancelled, and the encrypted JSON is discarded.
        if (file is not null)
        {
            await Windows.Storage.FileIO.WriteTextAsync(file, json);
        }
    }
}
