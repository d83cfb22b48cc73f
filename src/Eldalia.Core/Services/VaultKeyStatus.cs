namespace Eldalia.Core.Services;

/// <summary>
/// Outcome of a vault key request.
/// </summary>
public enum VaultKeyStatus { Success, Unsupported, Cancelled, Failed }
