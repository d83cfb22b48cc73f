namespace Eldalia.Core.Services;

/// <summary>
/// Outcome of a vault key request.
/// </summary>
public enum VaultKeyStatus { Success, Unsupported, Cancelled, Failed }

public readonly record struct VaultKeyResult(VaultKeyStatus Status, byte[]? Key = null);
