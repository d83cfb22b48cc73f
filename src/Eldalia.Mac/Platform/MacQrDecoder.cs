using CoreGraphics;
using Foundation;
using ImageIO;
using Eldalia.Core;
using Eldalia.Core.Services;

namespace Eldalia.Mac.Platform;

/// <summary>Decodes a QR code from an image using ImageIO. The image is scaled down to at most
/// 2400 pixels a side, rendered over white to 8-bit grayscale and handed to the shared QR scanner.</summary>
public sealed class MacQrDecoder : IQrDecoder
{
    private const int MaxSide = 2400;

    public Task<string?> DecodeAsync(byte[] imageBytes) => Task.Run(() =>
    {
        using var data = NSData.FromArray(imageBytes);
        using var source = CGImageSource.FromData(data);
        using var image = source?.CreateImage(0, null);
        if (image is null) return null;

        var scale = Math.Min(1, (double)MaxSide / Math.Max(image.Width, image.Height));
        var width = Math.Max(1, (int)(image.Width * scale));
        var height = Math.Max(1, (int)(image.Height * scale));
        var pixels = new byte[width * height];
        Array.Fill(pixels, byte.MaxValue); // transparent areas read as white, not black
        using var gray = CGColorSpace.CreateDeviceGray();
        unsafe
        {
            fixed (byte* native = pixels)
            {
                using var context = new CGBitmapContext(
                    (IntPtr)native, width, height, 8, width, gray, CGImageAlphaInfo.None);
                context.InterpolationQuality = CGInterpolationQuality.High;
                context.DrawImage(new CGRect(0, 0, width, height), image);
            }
        }
        return QrReader.DecodeGray(pixels, width, height);
    });
}
