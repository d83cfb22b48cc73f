namespace Eldalia.Core.Sync;

/// <summary>State of sync.</summary>
public enum SyncState { Off, Idle, Syncing, Synced, Paused, Offline }
