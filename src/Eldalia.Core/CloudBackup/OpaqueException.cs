namespace Eldalia.Core.CloudBackup;

/// <summary>
/// Error from an OPAQUE ceremony.
/// </summary>
public sealed class OpaqueException(string message) : Exception(message) { }
