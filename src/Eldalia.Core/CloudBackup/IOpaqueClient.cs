namespace Eldalia.Core.CloudBackup;

/// <summary>
/// Client side of the OPAQUE registration and login ceremonies.
/// </summary>
public interface IOpaqueClient
{
    OpaqueRegistrationStart RegistrationStart(ReadOnlySpan<byte> password);
    OpaqueRegistrationFinish RegistrationFinish(ReadOnlySpan<byte> password, byte[] state, byte[] response, ReadOnlySpan<byte> credentialId);
    OpaqueLoginStart LoginStart(ReadOnlySpan<byte> password);
    OpaqueLoginFinish LoginFinish(ReadOnlySpan<byte> password, byte[] state, byte[] response, ReadOnlySpan<byte> credentialId);
}
