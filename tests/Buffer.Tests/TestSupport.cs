using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Buffer.Core;
using Buffer.Storage;

namespace Buffer.Tests;

/// <summary>Stands in for DPAPI: a reversible envelope that refuses foreign bytes.</summary>
internal sealed class TestProtector : IDataProtector
{
    private static readonly byte[] Magic = "TP1"u8.ToArray();
    /// <summary>
    /// Prefixes the magic bytes and XORs each byte with one constant. Applying the XOR twice
    /// restores the input.
    /// </summary>
    public byte[] Protect(byte[] plaintext) => [.. Magic, .. plaintext.Select(x => (byte)(x ^ 0x5A))];
    public byte[] Unprotect(byte[] ciphertext)
    {
        // Input that is shorter than the prefix or lacks it is refused with
        // CryptographicException, as a real protector refuses foreign data.
        if (ciphertext.Length < Magic.Length || !ciphertext.AsSpan(0, Magic.Length).SequenceEqual(Magic)) throw new CryptographicException("not protected");
        return [.. ciphertext.Skip(Magic.Length).Select(x => (byte)(x ^ 0x5A))];
    }
}

internal sealed class ManualClock(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// Tests move time by setting Now, and GetUtcNow returns it unchanged.
    /// </summary>
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>Records every event as the sink receives it.</summary>
internal sealed class RecordingSink : IEventSink
{
    public List<(string Name, string Outcome, string? Reason, IReadOnlyDictionary<string, object?>? Fields)> Events { get; } = [];
    /// <summary>
    /// The lock guards the list, since events may arrive from several threads at once.
    /// </summary>
    public void Emit(string eventName, string outcome = "success", string? reasonCode = null, IReadOnlyDictionary<string, object?>? fields = null)
    { lock (Events) Events.Add((eventName, outcome, reasonCode, fields)); }
}

/// <summary>A temporary profile folder with the program's own encrypted library.</summary>
internal sealed class TestProfile : IDisposable
{
    /// <summary>
    /// Every cryptography and repository opened through this profile, disposed in Dispose before
    /// the folder is deleted.
    /// </summary>
    private readonly List<IDisposable> _open = [];
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "buffer-tests-" + Guid.NewGuid().ToString("N"));
    public TestProtector Protector { get; } = new();
    public LibraryCryptography? Cryptography { get; private set; }

    public TestProfile() => Directory.CreateDirectory(Root);

    public async Task<HistoryStore> OpenStoreAsync(ResourceLimits? limits = null, IEventSink? events = null, TimeProvider? clock = null)
    {
        limits ??= Data.Limits();
        // Each call builds a new LibraryCryptography over the same Root and replaces Cryptography.
        // Earlier ones stay in _open until disposal.
        Cryptography = new LibraryCryptography(Root, Protector);
        var repository = new LibraryRepository(Root, Cryptography, limits, events);
        _open.Add(Cryptography); _open.Add(repository);
        var store = new HistoryStore(repository, limits, events, clock);
        await store.InitializeAsync();
        return store;
    }

    public void Dispose()
    {
        foreach (var item in _open) item.Dispose();
        // Only IOException is swallowed, so a folder still in use is left behind rather than
        // failing the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

internal static class Data
{
    /// <summary>
    /// Small defaults for tests. Callers override cards, unsaved age or library size, or use a with
    /// expression for anything else.
    /// </summary>
    public static ResourceLimits Limits(int maxCards = 100, int maxUnsavedAgeDays = 30, long maxLibraryBytes = 4_000_000) => new()
    {
        MaxCards = maxCards,
        MaxLibraryBytes = maxLibraryBytes,
        MaxObjectBytes = 1_000_000,
        MaxArchiveExpandedBytes = 20_000_000,
        MaxDecodedPixels = 1_000_000,
        MaxArchiveEntries = 1000,
        CaptureAttempts = 5,
        CaptureDelayMilliseconds = 10,
        MaxLogBytes = 1_000_000,
        MaxPreviewCacheBytes = 1_000_000,
        MaxUnsavedAgeDays = maxUnsavedAgeDays,
        MaxManagedBackups = 3,
        MaxManagedBackupBytes = 100_000_000
    };

    /// <summary>Stands in for the Windows image decoder: the structural PNG check only.</summary>
    public static void ValidateImage(ClipboardFormatData png) => ContentPolicy.Validate(new ClipboardPayload { Representations = [png] }, Limits());

    /// <summary>
    /// The file list is stored as a UTF-8 JSON array of the paths.
    /// </summary>
    public static ClipboardPayload Files(params string[] paths) => new()
    {
        Representations = [new ClipboardFormatData(PayloadFormats.Files, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(paths))]
    };

    public static ClipboardPayload Image(int width = 3, int height = 2) => new()
    {
        Representations = [new ClipboardFormatData(PayloadFormats.Png, Png(width, height), width, height)]
    };

    /// <summary>A real RGBA PNG of the given size, every chunk with its CRC.</summary>
    public static byte[] Png(int width, int height)
    {
        // Each row is one filter byte (0, none) followed by width RGBA pixels. A 3×2 image gives 2
        // × (1 + 12) = 26 raw bytes.
        var raw = new MemoryStream();
        for (var y = 0; y < height; y++)
        {
            raw.WriteByte(0);
            for (var x = 0; x < width; x++) raw.Write([(byte)(x * 40), (byte)(y * 60), 90, 255]);
        }
        var compressed = new MemoryStream();
        // Disposing the ZLibStream flushes its trailer. leaveOpen keeps compressed readable for
        // ToArray below.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(raw.ToArray());
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        // Per the PNG format: bit depth 8 and colour type 6 (RGBA). Compression, filter and
        // interlace stay 0.
        header[8] = 8; header[9] = 6;
        var png = new MemoryStream();
        // The fixed eight-byte PNG file signature.
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", compressed.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>
    /// Writes the big-endian data length, then the type and data, then a CRC computed over type and
    /// data only, as PNG requires.
    /// </summary>
    private static void Chunk(Stream output, string type, byte[] data)
    {
        var buffer = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
        output.Write(buffer);
        byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
        output.Write(body);
        // Bitwise CRC-32 with the reflected polynomial, all-ones start and a final XOR, the
        // checksum PNG uses.
        var crc = 0xFFFFFFFFu;
        foreach (var value in body)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        BinaryPrimitives.WriteUInt32BigEndian(buffer, crc ^ 0xFFFFFFFFu);
        output.Write(buffer);
    }
}
