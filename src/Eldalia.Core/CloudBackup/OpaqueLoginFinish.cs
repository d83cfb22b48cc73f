namespace Eldalia.Core.CloudBackup;

/// <summary>
/// Finish of an OPAQUE login: the finalization message for the server and the keys the login produced.
/// </summary>
public sealed record OpaqueLoginFinish(byte[] Finalization, byte[] SessionKey, byte[] ExportKey);
