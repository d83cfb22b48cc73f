/*
 * Runs the client side of OPAQUE registration and login through four native calls. Each start
 * method sends the password and gets back a request for the server and a private state. The
 * matching finish method takes that state, the server's response and a credential id. Every native
 * call returns a status code, which Check turns into an exception. Output buffers are copied into
 * managed arrays and released through Buf.Take.
 */
using System;
using System.Runtime.InteropServices;
using Eldalia.Core.CloudBackup;

namespace Eldalia.Opaque;

public sealed partial class NativeOpaqueClient : IOpaqueClient
{
    private const string Library = "opaque_bridge";

    public unsafe OpaqueRegistrationStart RegistrationStart(ReadOnlySpan<byte> password)
    {
        // An empty span pins as a null pointer, and its length of zero goes with it.
        fixed (byte* p = &password.GetPinnableReference())
        {
            Check(RegistrationStartNative(p, (nuint)password.Length, out var r, out var s), "registration start");
            // Each Buf is taken exactly once, so the native side frees both the request and the
            // state buffer before the result is returned.
            return new OpaqueRegistrationStart(r.Take(), s.Take());
        }
    }

    public unsafe OpaqueRegistrationFinish RegistrationFinish(ReadOnlySpan<byte> password, byte[] state, byte[] response, ReadOnlySpan<byte> credentialId)
    {
        // The pins cover only this native call, so the pointers are never kept past it.
        fixed (byte* pp = &password.GetPinnableReference(), ps = state, pr = response, pc = &credentialId.GetPinnableReference())
        {
            Check(RegistrationFinishNative(pp, (nuint)password.Length, ps, (nuint)state.Length, pr, (nuint)response.Length, pc, (nuint)credentialId.Length, out var up, out var ek), "registration finish");
            return new OpaqueRegistrationFinish(up.Take(), ek.Take());
        }
    }

    public unsafe OpaqueLoginStart LoginStart(ReadOnlySpan<byte> password)
    {
        fixed (byte* p = &password.GetPinnableReference())
        {
            Check(LoginStartNative(p, (nuint)password.Length, out var r, out var s), "login start");
            return new OpaqueLoginStart(r.Take(), s.Take());
        }
    }

    public unsafe OpaqueLoginFinish LoginFinish(ReadOnlySpan<byte> password, byte[] state, byte[] response, ReadOnlySpan<byte> credentialId)
    {
        fixed (byte* pp = &password.GetPinnableReference(), ps = state, pr = response, pc = &credentialId.GetPinnableReference())
        {
            // The native call fills three buffers, which are the message for the server, the
            // session key and the export key.
            Check(LoginFinishNative(pp, (nuint)password.Length, ps, (nuint)state.Length, pr, (nuint)response.Length, pc, (nuint)credentialId.Length, out var fin, out var sk, out var ek), "login finish");
            return new OpaqueLoginFinish(fin.Take(), sk.Take(), ek.Take());
        }
    }

    private static void Check(int code, string step)
    {
        // Any nonzero status fails the step, and the message names the step and its raw code.
        if (code != 0) throw new OpaqueException($"OPAQUE {step} failed ({code})");
    }

    [LibraryImport(Library, EntryPoint = "opaque_client_registration_start")]
    private static unsafe partial int RegistrationStartNative(
        byte* password, nuint passwordLen, out Buf request, out Buf state);

    [LibraryImport(Library, EntryPoint = "opaque_client_registration_finish")]
    private static unsafe partial int RegistrationFinishNative(
        byte* password, nuint passwordLen, byte* state, nuint stateLen,
        byte* response, nuint responseLen, byte* credentialId, nuint credentialIdLen,
        out Buf upload, out Buf exportKey);

    [LibraryImport(Library, EntryPoint = "opaque_client_login_start")]
    private static unsafe partial int LoginStartNative(
        byte* password, nuint passwordLen, out Buf request, out Buf state);

    [LibraryImport(Library, EntryPoint = "opaque_client_login_finish")]
    private static unsafe partial int LoginFinishNative(
        byte* password, nuint passwordLen, byte* state, nuint stateLen,
        byte* response, nuint responseLen, byte* credentialId, nuint credentialIdLen,
        out Buf finalization, out Buf sessionKey, out Buf exportKey);

    [DllImport(Library, EntryPoint = "opaque_buf_free", ExactSpelling = true)]
    private static extern void BufFree(Buf buf);

    /// <summary>
    /// The field order, a pointer then a length, must match the native buffer struct, because the
    /// struct is passed and returned by value.
    /// </summary>
    private struct Buf
    {
        public nint Ptr; public nuint Len;

        public byte[] Take()
        {
            // A zero length gives an empty array, and nothing is copied into it.
            var bytes = Len == 0 ? [] : new byte[(int)Len];
            if (Ptr != 0)
            {
                if (bytes.Length > 0) Marshal.Copy(Ptr, bytes, 0, bytes.Length);
                BufFree(this);
                // Clearing the fields makes a second Take on the same variable return an empty
                // array and skip the free.
                Ptr = 0; Len = 0;
            }
            return bytes;
        }
    }
}
