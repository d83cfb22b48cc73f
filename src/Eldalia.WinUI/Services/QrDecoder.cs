/*
 * Decodes a QR code from encoded image bytes by copying them into an in-memory stream, letting the
 * Windows bitmap decoder produce BGRA8 pixels, and passing those to ZXing restricted to QR codes.
 * It returns the decoded text, or null when no code is found.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

using Eldalia.Core.Services;

namespace Eldalia.WinUI.Services;

/// <summary>
/// QR decoding from encoded image bytes: the Windows imaging decoder yields BGRA pixel data,
/// which ZXing.NET then reads.
/// </summary>
public sealed class QrDecoder : IQrDecoder
{
    public async Task<string?> DecodeAsync(byte[] imageBytes)
    {
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(imageBytes.AsBuffer());
        // Rewinds to the start, because writing leaves the position at the end where the decoder
        // would read nothing.
        stream.Seek(0);

        var decoder = await BitmapDecoder.CreateAsync(stream);
        // Pixels stay in stored orientation because EXIF rotation is ignored; the reader's
        // AutoRotate is what handles turned codes.
        var bitmap = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Ignore,
            new BitmapTransform(),
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);
        var pixels = bitmap.DetachPixelData();

        // Width and height come from the decoder, matching the untransformed pixel buffer, at four
        // bytes per pixel.
        var source = new ZXing.RGBLuminanceSource(pixels, (int)decoder.PixelWidth, (int)decoder.PixelHeight,
            ZXing.RGBLuminanceSource.BitmapFormat.BGRA32);

        var reader = new ZXing.BarcodeReaderGeneric
        {
            Options = new ZXing.Common.DecodingOptions
            {
                PossibleFormats = [ZXing.BarcodeFormat.QR_CODE],
                TryHarder = true
            },
            AutoRotate = true
        };

        return reader.Decode(source)?.Text;
    }
}
