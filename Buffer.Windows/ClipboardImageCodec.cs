using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Buffer.Core;

namespace Buffer.Windows;

/// <summary>
/// Converts between the PNG that history keeps and the device-independent bitmaps that Windows
/// programs put on the clipboard, through WPF imaging and within MaxDecodedPixels.
/// </summary>
internal static class ClipboardImageCodec
{
    private const int FileHeaderSize = 14, V5HeaderSize = 124;

    /// <summary>A bottom-up 32-bit CF_DIBV5 with an alpha mask, for programs that do not read PNG.</summary>
    public static byte[] ToDibV5(ClipboardFormatData png, ResourceLimits limits)
    {
        var frame = DecodePng(png, limits, "clipboard.limit_exceeded", BitmapCacheOption.OnLoad);
        var pixels = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        var stride = checked(png.Width * 4);
        var image = new byte[checked(stride * png.Height)];
        pixels.CopyPixels(image, stride, 0);
        var dib = new byte[checked(V5HeaderSize + image.Length)];
        var header = dib.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(header, V5HeaderSize);
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], png.Width);
        BinaryPrimitives.WriteInt32LittleEndian(header[8..], png.Height);
        BinaryPrimitives.WriteInt16LittleEndian(header[12..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(header[14..], 32);
        BinaryPrimitives.WriteInt32LittleEndian(header[16..], 3); // BI_BITFIELDS
        BinaryPrimitives.WriteInt32LittleEndian(header[20..], image.Length);
        BinaryPrimitives.WriteInt32LittleEndian(header[24..], 3780); // 96 dpi in pixels per metre
        BinaryPrimitives.WriteInt32LittleEndian(header[28..], 3780);
        BinaryPrimitives.WriteUInt32LittleEndian(header[40..], 0x00FF0000);
        BinaryPrimitives.WriteUInt32LittleEndian(header[44..], 0x0000FF00);
        BinaryPrimitives.WriteUInt32LittleEndian(header[48..], 0x000000FF);
        BinaryPrimitives.WriteUInt32LittleEndian(header[52..], 0xFF000000);
        BinaryPrimitives.WriteUInt32LittleEndian(header[56..], 0x73524742); // LCS_sRGB
        BinaryPrimitives.WriteInt32LittleEndian(header[108..], 4); // LCS_GM_IMAGES
        // A positive height means bottom-up rows, the order most readers expect.
        for (var row = 0; row < png.Height; row++)
            image.AsSpan(row * stride, stride).CopyTo(dib.AsSpan(V5HeaderSize + (png.Height - 1 - row) * stride));
        return dib;
    }

    /// <summary>
    /// A CF_DIB turned into PNG with its decoded size. The fourth byte of a 32-bit CF_DIB is
    /// padding that many programs leave undefined, so those pixels are taken as opaque.
    /// </summary>
    public static ClipboardFormatData ToPng(byte[] dib, ResourceLimits limits)
    {
        if (dib.Length < 40) throw new InvalidDataException("capture.read_failed");
        var headerSize = BinaryPrimitives.ReadInt32LittleEndian(dib);
        var width = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(4));
        var height = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(8));
        var bitCount = BinaryPrimitives.ReadUInt16LittleEndian(dib.AsSpan(14));
        var compression = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(16));
        var colorsUsed = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(32));
        if (headerSize < 40 || headerSize > dib.Length || width < 1 || height == 0 || height == int.MinValue) throw new InvalidDataException("capture.read_failed");
        CheckPixels(width, Math.Abs(height), limits, "capture.limit_exceeded");
        // The pixels follow the header, the masks that a 40-byte header keeps outside itself, and
        // the colour table.
        var masks = headerSize == 40 ? compression switch { 3 => 12, 6 => 16, _ => 0 } : 0;
        var colors = bitCount <= 8 ? (colorsUsed > 0 ? colorsUsed : 1 << bitCount) : colorsUsed;
        var offset = checked(FileHeaderSize + headerSize + masks + (long)colors * 4);
        var file = new byte[checked(FileHeaderSize + dib.Length)];
        file[0] = (byte)'B'; file[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(2), file.Length);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(10), checked((int)offset));
        dib.CopyTo(file, FileHeaderSize);
        var frame = Decode(new BmpBitmapDecoder(new MemoryStream(file, false), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad));
        if (bitCount == 32) frame = new FormatConvertedBitmap(frame, PixelFormats.Bgr32, null, 0);
        CheckPixels(frame.PixelWidth, frame.PixelHeight, limits, "capture.limit_exceeded");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(frame));
        using var output = new MemoryStream();
        encoder.Save(output);
        return new ClipboardFormatData(PayloadFormats.Png, output.ToArray(), frame.PixelWidth, frame.PixelHeight);
    }

    internal static void CheckPixels(int width, int height, ResourceLimits limits, string code)
    {
        if (width < 1 || height < 1) throw new InvalidDataException(ContentPolicy.Codes.PngDimensions);
        if ((long)width * height > limits.MaxDecodedPixels) throw new InvalidDataException(code);
    }

    /// <summary>
    /// The PNG's first frame, after its declared size passed MaxDecodedPixels; the decoded size must
    /// equal the declared one.
    /// </summary>
    internal static BitmapSource DecodePng(ClipboardFormatData png, ResourceLimits limits, string pixelLimitCode, BitmapCacheOption cache)
    {
        CheckPixels(png.Width, png.Height, limits, pixelLimitCode);
        var frame = Decode(new PngBitmapDecoder(new MemoryStream(png.Data, false), BitmapCreateOptions.PreservePixelFormat, cache));
        if (frame.PixelWidth != png.Width || frame.PixelHeight != png.Height) throw new InvalidDataException(ContentPolicy.Codes.PngDimensions);
        return frame;
    }

    /// <summary>The first frame; a stream the codec refuses becomes InvalidDataException.</summary>
    internal static BitmapSource Decode(BitmapDecoder decoder)
    {
        try { return decoder.Frames[0]; }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException or COMException or ArgumentException or IndexOutOfRangeException)
        { throw new InvalidDataException(ContentPolicy.Codes.PngStructure, exception); }
    }
}

/// <summary>Validates a PNG by decoding it completely before it is accepted from a file.</summary>
public static class NativeImageValidator
{
    public static void ValidatePng(ClipboardFormatData png, ResourceLimits limits)
    {
        if (png.Format != PayloadFormats.Png) throw new InvalidDataException(ContentPolicy.Codes.FormatUnsupported);
        var frame = ClipboardImageCodec.DecodePng(png, limits, ContentPolicy.Codes.PngPixelLimit, BitmapCacheOption.None);
        try
        {
            // Every row is copied out, so a stream that is damaged past its header fails here.
            var stride = checked((frame.PixelWidth * frame.Format.BitsPerPixel + 7) / 8);
            var row = new byte[stride];
            for (var y = 0; y < frame.PixelHeight; y++) frame.CopyPixels(new Int32Rect(0, y, frame.PixelWidth, 1), row, stride, 0);
        }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException or COMException or ArgumentException or OverflowException)
        { throw new InvalidDataException(ContentPolicy.Codes.PngStructure, exception); }
    }
}
