/*
 * Checks a clipboard payload against format and size rules, throwing InvalidDataException with a
 * code from Codes at the first violation and returning normally otherwise. Validate walks the
 * representations in order, requiring each format to be supported and unique and keeping a running
 * byte total. It then sends PNG data to ValidatePng and text formats through a strict UTF-8
 * decode, and file lists are also parsed as JSON by ValidateFiles. ValidatePng walks the chunk
 * sequence, checks each chunk's CRC against a table built once, and uses flags to enforce chunk
 * order. The class holds no mutable state.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Buffer.Core;

public static class ContentPolicy
{
    public static void Validate(ClipboardPayload payload, ResourceLimits limits)
    {
        // A null payload is checked before limits, so it yields the content code even when limits
        // is also null.
        if (payload is null)
        {
            Reject(Codes.PayloadMissing);
        }

        ArgumentNullException.ThrowIfNull(limits);
        limits.Validate();
        if (payload.Representations is null || payload.Representations.Count == 0)
        {
            Reject(Codes.RepresentationsEmpty);
        }

        // Tracks formats already seen so that each format may appear at most once per payload.
        var formats = new HashSet<string>(StringComparer.Ordinal);
        long total = 0;
        foreach (var representation in payload.Representations)
        {
            if (representation is null ||
                representation.Data is null ||
                string.IsNullOrEmpty(representation.Format))
            {
                Reject(Codes.RepresentationInvalid);
            }

            if (!IsSupported(representation.Format))
            {
                Reject(Codes.FormatUnsupported);
            }

            if (!formats.Add(representation.Format))
            {
                Reject(Codes.FormatDuplicate);
            }

            // This avoids summing arbitrary-length wire counts past Int64.MaxValue.
            if (representation.Data.Length > limits.MaxObjectBytes - total)
            {
                // Example: with MaxObjectBytes 100 and 60 bytes already counted, a 50-byte item
                // fails because 50 > 40, while a 40-byte item passes and brings the total to
                // exactly the limit.
                Reject(Codes.ObjectLimit);
            }

            total += representation.Data.Length;
            // Only supported formats reach this switch, so PNG gets a structural check and every
            // other format gets the UTF-8 check.
            switch (representation.Format)
            {
                case "image/png":
                    ValidatePng(representation, limits);
                    break;
                case "text/plain" or "text/html" or "text/rtf" or "application/x-file-list":
                    // Width and height are only meaningful for images, so text and file-list items
                    // must leave both at zero.
                    if (representation.Width != 0 || representation.Height != 0)
                    {
                        Reject(Codes.RepresentationInvalid);
                    }

                    try
                    {
                        // The count itself is discarded; the call runs only so that the strict
                        // encoding throws on invalid byte sequences.
                        StrictUtf8.GetCharCount(representation.Data);
                    }
                    catch (DecoderFallbackException)
                    {
                        Reject(Codes.Utf8Invalid);
                    }

                    if (representation.Format == "application/x-file-list")
                    {
                        ValidateFiles(representation.Data);
                    }
                    break;
            }
        }
    }

    private static bool IsSupported(string format)
    {
        return format is "text/plain" or "text/html" or "text/rtf" or
            "image/png" or "application/x-file-list";
    }

    /// <summary>
    /// Accepts only a non-empty JSON array whose elements are all non-empty strings without NUL
    /// characters. For example, ["a.txt"] passes, while [] and ["a", 1] are rejected.
    /// </summary>
    private static void ValidateFiles(byte[] data)
    {
        try
        {
            using var document = JsonDocument.Parse(data);
            if (document.RootElement.ValueKind != JsonValueKind.Array ||
                document.RootElement.GetArrayLength() == 0)
            {
                Reject(Codes.FilesInvalid);
            }

            foreach (var element in document.RootElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.String)
                {
                    Reject(Codes.FilesInvalid);
                }

                var value = element.GetString();
                if (string.IsNullOrEmpty(value) ||
                    value.Contains('\0', StringComparison.Ordinal))
                {
                    Reject(Codes.FilesInvalid);
                }
            }
        }
        catch (Exception exception) when (
            exception is JsonException ||
            exception is InvalidOperationException ||
            exception is ArgumentException)
        {
            Reject(Codes.FilesInvalid);
        }
    }

    /// <summary>
    /// Emits no byte order mark and throws on malformed input instead of substituting replacement
    /// characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    // CRC-32/ISO-HDLC is the CRC PNG defines, i.e. zlib.crc32, computed from a lookup table.
    // Known vector: "123456789" -> 0xCBF43926.
    private static readonly uint[] CrcTable = CreateCrcTable();

    /// <summary>
    /// Each chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC, which
    /// adds 12 bytes on top of the data length. A zero-length chunk therefore occupies exactly 12
    /// bytes.
    /// </summary>
    private static void ValidatePng(ClipboardFormatData representation, ResourceLimits limits)
    {
        var bytes = (ReadOnlySpan<byte>)representation.Data;
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        if (bytes.Length < signature.Length || !bytes[..signature.Length].SequenceEqual(signature))
        {
            Reject(Codes.PngSignature);
        }

        var offset = signature.Length;
        bool header = false;
        bool palette = false;
        bool data = false;
        bool end = false;
        bool afterData = false;
        long compressedBytes = 0;
        byte bitDepth = 0;
        byte colorType = 0;
        while (offset < bytes.Length)
        {
            // Fewer than 12 remaining bytes cannot hold even an empty chunk, so the input is
            // truncated.
            if (bytes.Length - offset < 12)
            {
                Reject(Codes.PngStructure);
            }

            var length = BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(offset, 4));
            // The first bound keeps the int cast on the next line exact, and the second rejects a
            // chunk that claims more data than the buffer still holds.
            if (length > int.MaxValue || length > (ulong)(bytes.Length - offset - 12))
            {
                Reject(Codes.PngStructure);
            }

            var chunkLength = (int)length;
            var kind = bytes.Slice(offset + 4, 4);
            foreach (var value in kind)
            {
                if ((value | 32) is < (byte)'a' or > (byte)'z')
                {
                    Reject(Codes.PngStructure);
                }
            }

            var chunkData = bytes.Slice(offset + 8, chunkLength);
            var expectedCrc = BinaryPrimitives.ReadUInt32BigEndian(
                bytes.Slice(offset + 8 + chunkLength, 4));
            uint actual = 0xFFFFFFFFu;
            // The CRC covers the type and data but not the length field, starting from all ones
            // and inverted at the end.
            foreach (var value in bytes.Slice(offset + 4, chunkLength + 4))
            {
                actual = CrcTable[(int)((actual ^ value) & 0xFF)] ^ (actual >> 8);
            }

            if ((actual ^ 0xFFFFFFFFu) != expectedCrc)
            {
                Reject(Codes.PngCrc);
            }

            var name = BinaryPrimitives.ReadUInt32BigEndian(kind);
            // The chunk carrying width and height must come first, and no other chunk is accepted
            // before it.
            if (!header && name != 0x49484452u)
            {
                Reject(Codes.PngStructure);
            }

            switch (name)
            {
                case 0x49484452u:
                    if (header || chunkLength != 13)
                    {
                        Reject(Codes.PngStructure);
                    }

                    header = true;
                    var width = BinaryPrimitives.ReadUInt32BigEndian(chunkData[..4]);
                    var height = BinaryPrimitives.ReadUInt32BigEndian(chunkData.Slice(4, 4));
                    if (width is 0 or > int.MaxValue || height is 0 or > int.MaxValue ||
                        representation.Width != width || representation.Height != height)
                    {
                        Reject(Codes.PngDimensions);
                    }

                    // Both sides are at most int.MaxValue, so the product stays below 2^62 and
                    // fits a long. Example: 4000 by 3000 gives 12,000,000 pixels to compare with
                    // MaxDecodedPixels.
                    if ((long)(width * (ulong)height) > limits.MaxDecodedPixels)
                    {
                        Reject(Codes.PngPixelLimit);
                    }

                    bitDepth = chunkData[8];
                    colorType = chunkData[9];
                    var depthSupported = colorType switch
                    {
                        0 => bitDepth is 1 or 2 or 4 or 8 or 16,
                        2 or 4 or 6 => bitDepth is 8 or 16,
                        3 => bitDepth is 1 or 2 or 4 or 8,
                        _ => false,
                    };
                    // Beyond the allowed depth for each colour type, the compression and filter
                    // method bytes must be 0 and the interlace byte must be 0 or 1.
                    if (!depthSupported || chunkData[10] != 0 || chunkData[11] != 0 ||
                        chunkData[12] > 1)
                    {
                        Reject(Codes.PngStructure);
                    }

                    break;
                case 0x504C5445u:
                    if (palette || data || (colorType is 0 or 4))
                    {
                        Reject(Codes.PngStructure);
                    }
                    // 768 bytes allows 256 three-byte entries. For indexed colour the count is
                    // also capped by the bit depth, so a depth of 4 allows at most 16 entries,
                    // which is 48 bytes.
                    if (chunkLength == 0 || chunkLength % 3 != 0 || chunkLength > 768 ||
                        (colorType == 3 && chunkLength / 3 > (1 << bitDepth)))
                    {
                        Reject(Codes.PngStructure);
                    }

                    palette = true;
                    break;
                case 0x49444154u:
                    // Indexed images need their palette before any data chunk, and data chunks
                    // must be consecutive.
                    if (afterData || (colorType == 3 && !palette))
                    {
                        Reject(Codes.PngStructure);
                    }

                    data = true;
                    compressedBytes += chunkLength;
                    break;
                case 0x49454E44u:
                    // The end chunk must follow non-empty data, be empty and end exactly at the
                    // buffer end, so no trailing bytes are allowed.
                    if (!data || compressedBytes == 0 || end || chunkLength != 0 ||
                        offset + chunkLength + 12 != bytes.Length)
                    {
                        Reject(Codes.PngStructure);
                    }
                    end = true;
                    break;
                default:
                    // Upper-case critical chunks are unknown and therefore invalid.
                    if ((kind[0] & 0x20) == 0)
                    {
                        Reject(Codes.PngStructure);
                    }
                    // An ancillary chunk after data sets afterData, so any later data chunk is
                    // rejected.
                    if (data)
                    {
                        afterData = true;
                    }

                    break;
            }

            offset += chunkLength + 12;
        }

        // Also catches input that is only the signature, since the loop never runs for it.
        if (!header || !data || !end)
        {
            Reject(Codes.PngStructure);
        }
    }

    /// <summary>
    /// Precomputes each byte's CRC remainder by eight shift steps with the reflected polynomial, so
    /// the chunk loop processes one byte per table lookup.
    /// </summary>
    private static uint[] CreateCrcTable()
    {
        var table = new uint[256];
        for (uint index = 0; index < table.Length; index++)
        {
            var value = index;
            for (var bit = 0; bit < 8; bit++)
            {
                value = (value & 1) == 0
                    ? value >> 1
                    : (value >> 1) ^ 0xEDB88320u;
            }

            table[index] = value;
        }

        return table;
    }

    /// <summary>
    /// DoesNotReturn lets nullable flow analysis treat code after a Reject call as unreachable, for
    /// example the use of payload.Representations after the null check.
    /// </summary>
    [DoesNotReturn]
    private static void Reject(string code) => throw new InvalidDataException(code);

    /// <summary>
    /// These strings become the exception message, so callers tell failures apart by message text.
    /// </summary>
    public static class Codes
    {
        public const string PayloadMissing = "content.payload_missing";
        public const string RepresentationsEmpty = "content.representations_empty";
        public const string RepresentationInvalid = "content.representation_invalid";
        public const string FormatUnsupported = "content.format_unsupported";
        public const string FormatDuplicate = "content.format_duplicate";
        public const string ObjectLimit = "content.object_limit";
        public const string Utf8Invalid = "content.utf8_invalid";
        public const string FilesInvalid = "content.files_invalid";
        public const string PngSignature = "content.png_signature";
        public const string PngStructure = "content.png_structure";
        public const string PngCrc = "content.png_crc";
        public const string PngDimensions = "content.png_dimensions";
        public const string PngPixelLimit = "content.png_pixel_limit";
    }
}
