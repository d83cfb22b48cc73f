/*
 * Renders text as a PNG QR code at error-correction level H with quiet zones, pixelsPerModule
 * pixels per module.
 */
using QRCoder;

namespace Eldalia.Core.Services;

public sealed class QrEncoder : IQrEncoder
{
    public byte[] EncodePng(string text, int pixelsPerModule = 10)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.H);
        var png = new PngByteQRCode(data);
        return png.GetGraphic(pixelsPerModule, drawQuietZones: true);
    }
}
