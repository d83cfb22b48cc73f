using Eldalia.Core.CloudBackup;
using Eldalia.Core.Sync;

namespace Eldalia.WinUI.Views.Dialogs;

/// <summary>The Cloud Backup menu: the entries that fit the account, the backup and sync.</summary>
public sealed class CloudBackupDialog : ContentDialog
{
    public CloudBackupDialog(CloudBackupStatus status, SyncStatus sync)
    {
        Title = "Cloud backup";
        CloseButtonText = "Close";
        var stack = new StackPanel { Spacing = 6, MinWidth = 320 };
        void Text(string text) => stack.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        void Add(string text, CloudBackupChoice value)
        {
            var button = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Stretch };
            button.Click += (_, _) =>
            {
                Choice = value;
                Hide();
            };
            stack.Children.Add(button);
        }

        Text(status.Registered
            ? status.BackupExists
                ? $"Last backup: {status.UpdatedAt?.ToLocalTime():f}."
                : "A cloud password is set, but nothing has been backed up yet."
            : "No cloud backup yet. Your pads are encrypted on this device before upload, " +
              "so the cloud password is never sent to the server.");
        Add("Back up now", CloudBackupChoice.BackUp);
        if (status.BackupExists)
        {
            Add("Restore from backup…", CloudBackupChoice.Restore);
            Text(sync.Text);
            if (sync.State == SyncState.Off)
            {
                Add("Turn on automatic sync…", CloudBackupChoice.TurnSyncOn);
            }
            else
            {
                Add("Sync now", CloudBackupChoice.SyncNow);
                Add("Turn off automatic sync", CloudBackupChoice.TurnSyncOff);
            }
        }
        if (status.Registered)
        {
            Add("Change cloud password…", CloudBackupChoice.ChangePassword);
            Add("Delete cloud backup…", CloudBackupChoice.Delete);
        }
        Text("If you forget the cloud password, the backup cannot be recovered.");
        Content = stack;
    }

    public CloudBackupChoice Choice { get; private set; } = CloudBackupChoice.None;
}
