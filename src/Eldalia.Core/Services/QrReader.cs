using ZXing;

namespace Eldalia.Core.Services;

/// <summary>Synchronous QR decoding via ZXing.Net over raw pixel data.</summary>
public static class QrReader
{
    /// <summary>
    /// Decodes a QR code from a ZXing luminance source. With <paramref name="tryHarder"/> the
    /// reader also tries harder and rotates the image.
    /// </summary>
    public static string? Decode(LuminanceSource source, bool tryHarder = true)
    {
        var reader = new BarcodeReaderGeneric
        {
            Options = new ZXing.Common.DecodingOptions
            {
                PossibleFormats = [BarcodeFormat.QR_CODE],
                TryHarder = tryHarder
            },
            AutoRotate = tryHarder
        };

        return reader.Decode(source)?.Text;
    }

    /// <summary>Decodes a QR code from 8-bit grayscale pixels.</summary>
    public static string? DecodeGray(byte[] gray, int width, int height)
    {
        return Decode(new RGBLuminanceSource(gray, width, height, RGBLuminanceSource.BitmapFormat.Gray8));
    }
}
