/*
 * Renders text as a QR code PNG, ten pixels per module by default.
 */
namespace Eldalia.Core.Services;

public interface IQrEncoder
{
    byte[] EncodePng(string text, int pixelsPerModule = 10);
}
