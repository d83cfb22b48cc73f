/*
 * Byte-array records hold the outputs of the registration start and finish steps and the login
 * start step.
 */
namespace Eldalia.Core.CloudBackup;

public sealed record OpaqueRegistrationStart(byte[] Request, byte[] State);

public sealed record OpaqueRegistrationFinish(byte[] Upload, byte[] ExportKey);

public sealed record OpaqueLoginStart(byte[] Request, byte[] State);
