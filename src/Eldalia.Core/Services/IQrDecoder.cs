/*
 * Turns image bytes into the text of a QR code, or null.
 */
namespace Eldalia.Core.Services;

public interface IQrDecoder
{
    Task<string?> DecodeAsync(byte[] imageBytes);
}
