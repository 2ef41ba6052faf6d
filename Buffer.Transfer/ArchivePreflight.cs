/*
 * Checks a ZIP archive's end record and central directory, and the JSON manifest it carries,
 * against ResourceLimits, throwing TransferException with an archive.invalid,
 * archive.limit_exceeded or archive.version_unsupported code. Zip reads only fixed header fields
 * and seeks past names and data, then rewinds the stream to 0 on success. Manifest drives one
 * forward-only Utf8JsonReader down through Card and Representation, and each object level keeps
 * its own set of property names. Byte counts travel upward by ref: strings and byteLength add into
 * a per-card total capped by MaxObjectBytes, and card totals add into a manifest total capped by
 * MaxArchiveExpandedBytes.
 */
using System.Buffers.Binary;

namespace Buffer.Transfer;

internal static class ArchivePreflight
{
    /// <summary>
    /// A seekable stream is required because the method jumps between the tail and the central
    /// directory; a stream shorter than the 22-byte end record is reported as a limit error, not as
    /// invalid.
    /// </summary>
    internal static void Zip(Stream stream, Buffer.Core.ResourceLimits limits)
    {
        // The checks deliberately operate on validated numeric ZIP headers, not names/paths.
        if (!stream.CanSeek || stream.Length < 22 || stream.Length > limits.MaxArchiveExpandedBytes) throw new TransferException("archive.limit_exceeded");
        // The tail buffer covers the 22-byte end record plus the largest 65,535-byte comment, or
        // the whole stream if it is shorter. A backward match counts only if its comment length
        // ends the record exactly at the stream's end: for a 100-byte archive with no comment, the
        // scan starts at 78 and 78 + 22 + 0 = 100.
        byte[] search = new byte[(int)Math.Min(stream.Length, 22 + 65_535)]; stream.Position = stream.Length - search.Length; stream.ReadExactly(search); int eocd = -1; for (int i = search.Length - 22; i >= 0; i--) if (BinaryPrimitives.ReadUInt32LittleEndian(search.AsSpan(i, 4)) == 0x06054b50 && i + 22 + BinaryPrimitives.ReadUInt16LittleEndian(search.AsSpan(i + 20, 2)) == search.Length) { eocd = i; break; }
        if (eocd < 0) throw new TransferException("archive.invalid");
        var footer = search.AsSpan(eocd); ushort entries = BinaryPrimitives.ReadUInt16LittleEndian(footer.Slice(10, 2)); uint cdSize = BinaryPrimitives.ReadUInt32LittleEndian(footer.Slice(12, 4)), cdOffset = BinaryPrimitives.ReadUInt32LittleEndian(footer.Slice(16, 4));
        // Both disk numbers must be 0 and the per-disk count must equal the total, so split
        // archives are refused; all-ones values are the ZIP markers for ZIP64 fields, which are
        // not read here.
        if (BinaryPrimitives.ReadUInt16LittleEndian(footer[4..]) != 0 || BinaryPrimitives.ReadUInt16LittleEndian(footer.Slice(6, 2)) != 0 || BinaryPrimitives.ReadUInt16LittleEndian(footer.Slice(8, 2)) != entries || entries == ushort.MaxValue || cdSize == uint.MaxValue || cdOffset == uint.MaxValue) throw new TransferException("archive.invalid");
        // stream.Length - search.Length + eocd is the end record's absolute position, and the
        // directory must end at or before it. For a 200,000-byte stream the buffer is 65,557
        // bytes, so buffer index 65,535 is position 134,443 + 65,535 = 199,978.
        if (entries > limits.MaxArchiveEntries || (long)cdOffset + cdSize > stream.Length - search.Length + eocd) throw new TransferException("archive.limit_exceeded");
        stream.Position = cdOffset; long end = (long)cdOffset + cdSize; byte[] header = new byte[46]; int seen = 0;
        // The counter is checked before each 46-byte read, so an over-long directory stops early.
        // Each header needs the central signature, flag bit 0 (encryption) clear, start disk 0, a
        // non-empty name, skipped fields inside the directory, and no all-ones size or local
        // offset.
        while (stream.Position < end) { if (++seen > limits.MaxArchiveEntries || end - stream.Position < header.Length) throw new TransferException("archive.limit_exceeded"); stream.ReadExactly(header); if (BinaryPrimitives.ReadUInt32LittleEndian(header) != 0x02014b50 || (BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(8, 2)) & 1) != 0 || BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(34, 2)) != 0) throw new TransferException("archive.invalid"); ushort name = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(28, 2)), extra = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(30, 2)), comment = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(32, 2)); long skip = (long)name + extra + comment; if (name == 0 || stream.Position + skip > end || BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(20, 4)) is uint.MaxValue || BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(24, 4)) is uint.MaxValue || BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(42, 4)) is uint.MaxValue) throw new TransferException("archive.invalid"); stream.Position += skip; }
        // Ending exactly on the declared end with exactly the declared count catches size or count
        // fields that disagree with the headers.
        if (stream.Position != end || seen != entries) throw new TransferException("archive.invalid"); stream.Position = 0;
    }
    internal static void Manifest(ReadOnlySpan<byte> data, Buffer.Core.ResourceLimits limits)
    {
        if (data.Length > limits.MaxObjectBytes) throw new TransferException("archive.limit_exceeded");
        // Only these parser exceptions are mapped to archive.invalid; a TransferException is
        // rethrown so its code is kept.
        try {
        var reader = new System.Text.Json.Utf8JsonReader(data, new System.Text.Json.JsonReaderOptions { MaxDepth = 16 }); Require(reader.Read() && reader.TokenType == System.Text.Json.JsonTokenType.StartObject); var seen = new HashSet<string>(StringComparer.Ordinal); long declared = 0; int cards = 0;
        while (reader.Read() && reader.TokenType != System.Text.Json.JsonTokenType.EndObject)
        {
            string name = Property(ref reader, seen);
            // A non-number version makes TryGetInt32 throw InvalidOperationException, which
            // becomes archive.invalid, while a number such as 2 or 1.5 gives
            // archive.version_unsupported.
            switch (name) { case "format": Require(reader.TokenType == System.Text.Json.JsonTokenType.String && reader.ValueTextEquals("buffer.cliphist")); break; case "version": if (!reader.TryGetInt32(out int version) || version != 1) throw new TransferException("archive.version_unsupported"); break; case "createdAtUtc": Require(reader.TokenType == System.Text.Json.JsonTokenType.String && reader.TryGetDateTimeOffset(out _)); break; case "cards": Require(reader.TokenType == System.Text.Json.JsonTokenType.StartArray); while (reader.Read() && reader.TokenType != System.Text.Json.JsonTokenType.EndArray) { if (++cards > limits.MaxCards) throw new TransferException("archive.limit_exceeded"); Card(ref reader, limits, ref declared); } Require(reader.TokenType == System.Text.Json.JsonTokenType.EndArray); break; default: throw new TransferException("archive.invalid"); }
        }
        // All four keys must appear, and the final Read must return false, so nothing but
        // whitespace may follow the closing brace.
        Require(seen.SetEquals(["format", "version", "createdAtUtc", "cards"]) && reader.TokenType == System.Text.Json.JsonTokenType.EndObject && !reader.Read());
        } catch (TransferException) { throw; } catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidOperationException or FormatException or OverflowException) { throw new TransferException("archive.invalid"); }
    }
    /// <summary>
    /// Card starts on the card's StartObject and returns on its EndObject, so the caller's array
    /// loop can continue with Read.
    /// </summary>
    private static void Card(ref System.Text.Json.Utf8JsonReader reader, Buffer.Core.ResourceLimits limits, ref long declaredBytes)
    {
        Require(reader.TokenType == System.Text.Json.JsonTokenType.StartObject); var seen = new HashSet<string>(StringComparer.Ordinal); long bytes = 0; int reps = 0;
        while (reader.Read() && reader.TokenType != System.Text.Json.JsonTokenType.EndObject)
        {
            string name = Property(ref reader, seen);
            // copyCount and contentVersion start at 1, useCount may be 0, and pinOrder takes any
            // 64-bit integer, negatives included. The representations array must hold one to five
            // entries.
            switch (name) { case "id": Require(reader.TokenType == System.Text.Json.JsonTokenType.String && reader.TryGetGuid(out var id) && id != Guid.Empty); break; case "title": String(ref reader, false, limits, ref bytes); break; case "source": case "sourceExecutable": String(ref reader, true, limits, ref bytes); break; case "createdAt": case "lastCopiedAt": Require(reader.TokenType == System.Text.Json.JsonTokenType.String && reader.TryGetDateTimeOffset(out _)); break; case "lastUsedAt": Require(reader.TokenType is System.Text.Json.JsonTokenType.Null || (reader.TokenType == System.Text.Json.JsonTokenType.String && reader.TryGetDateTimeOffset(out _))); break; case "copyCount": case "contentVersion": Require(reader.TokenType == System.Text.Json.JsonTokenType.Number && reader.TryGetInt64(out var v) && v >= 1); break; case "useCount": Require(reader.TokenType == System.Text.Json.JsonTokenType.Number && reader.TryGetInt64(out var u) && u >= 0); break; case "pinOrder": Require(reader.TokenType == System.Text.Json.JsonTokenType.Number && reader.TryGetInt64(out _)); break; case "isIncomplete": case "isPinned": case "isSaved": Require(reader.TokenType is System.Text.Json.JsonTokenType.True or System.Text.Json.JsonTokenType.False); break; case "representations": Require(reader.TokenType == System.Text.Json.JsonTokenType.StartArray); while (reader.Read() && reader.TokenType != System.Text.Json.JsonTokenType.EndArray) { if (++reps > 5) throw new TransferException("archive.limit_exceeded"); Representation(ref reader, limits, ref bytes); } Require(reader.TokenType == System.Text.Json.JsonTokenType.EndArray && reps > 0); break; default: throw new TransferException("archive.invalid"); }
        }
        // source, sourceExecutable, lastUsedAt and isIncomplete are optional.
        Require(reader.TokenType == System.Text.Json.JsonTokenType.EndObject && seen.IsSupersetOf(["id", "title", "createdAt", "lastCopiedAt", "copyCount", "useCount", "isSaved", "isPinned", "pinOrder", "contentVersion", "representations"]));
        // Subtracting keeps the comparison from overflowing: with a 1,000-byte limit and 900
        // declared, a 150-byte card fails because 150 > 100.
        if (bytes > limits.MaxArchiveExpandedBytes - declaredBytes) throw new TransferException("archive.limit_exceeded");
        declaredBytes += bytes;
    }
    private static void Representation(ref System.Text.Json.Utf8JsonReader reader, Buffer.Core.ResourceLimits limits, ref long objectBytes)
    {
        Require(reader.TokenType == System.Text.Json.JsonTokenType.StartObject); var seen = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read() && reader.TokenType != System.Text.Json.JsonTokenType.EndObject)
        {
            string name = Property(ref reader, seen);
            // ValueSpan holds the raw UTF-8 bytes as written, before unescaping, so sha256 must be
            // 64 bytes long but its characters are not checked as hex. A negative or fractional
            // byteLength is invalid, while one past the card's budget is a limit error.
            switch (name) { case "format": Require(reader.TokenType == System.Text.Json.JsonTokenType.String && reader.ValueSpan.Length <= 64); break; case "asset": Require(reader.TokenType == System.Text.Json.JsonTokenType.String && reader.ValueSpan.Length <= 65535); break; case "sha256": Require(reader.TokenType == System.Text.Json.JsonTokenType.String && reader.ValueSpan.Length == 64); break; case "byteLength": if (reader.TokenType != System.Text.Json.JsonTokenType.Number || !reader.TryGetInt64(out var bytes) || bytes < 0) throw new TransferException("archive.invalid"); if (bytes > limits.MaxObjectBytes - objectBytes) throw new TransferException("archive.limit_exceeded"); objectBytes += bytes; break; case "width": case "height": Require(reader.TokenType == System.Text.Json.JsonTokenType.Number && reader.TryGetInt32(out var px) && px >= 0); break; default: throw new TransferException("archive.invalid"); }
        }
        // All six keys must be present and no others, so width and height are required even when
        // 0.
        Require(reader.TokenType == System.Text.Json.JsonTokenType.EndObject && seen.SetEquals(["format", "asset", "byteLength", "sha256", "width", "height"]));
    }
    /// <summary>
    /// Names longer than 32 raw bytes or repeated in the same object are rejected; on return the
    /// reader sits on the property's value.
    /// </summary>
    private static string Property(ref System.Text.Json.Utf8JsonReader reader, HashSet<string> names) { Require(reader.TokenType == System.Text.Json.JsonTokenType.PropertyName && reader.ValueSpan.Length <= 32); string name = reader.GetString()!; Require(names.Add(name) && reader.Read()); return name; }
    /// <summary>
    /// Null passes only when nullable is set; a string adds its raw encoded length to the card
    /// total under the same overflow-free check as byteLength.
    /// </summary>
    private static void String(ref System.Text.Json.Utf8JsonReader reader, bool nullable, Buffer.Core.ResourceLimits limits, ref long objectBytes)
    {
        if (nullable && reader.TokenType == System.Text.Json.JsonTokenType.Null) return;
        Require(reader.TokenType == System.Text.Json.JsonTokenType.String);
        if (reader.ValueSpan.Length > limits.MaxObjectBytes - objectBytes) throw new TransferException("archive.limit_exceeded");
        objectBytes += reader.ValueSpan.Length;
    }
    private static void Require(bool condition) { if (!condition) throw new TransferException("archive.invalid"); }
}
