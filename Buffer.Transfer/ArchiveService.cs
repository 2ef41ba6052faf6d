/*
 * Writes clipboard history snapshots to a zip archive made of a JSON manifest plus one binary
 * asset per representation, and reads such archives back into validated history items. ExportAsync
 * captures the snapshot, builds manifest cards, checks entry and size limits, then hands a writer
 * callback and a finalize callback to the atomic file helper; the finalize step re-analyzes the
 * written file and requires it to reproduce the captured items in order. AnalyzeCoreAsync enforces
 * limits and entry-name rules, reads the manifest, loads each referenced asset once and checks its
 * length, SHA-256 and CRC-32, then streams every unread entry to verify its CRC. Both public
 * operations run on the thread pool and report an outcome event before returning or rethrowing.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Buffer.Core;
using Buffer.Core.Diagnostics;

namespace Buffer.Transfer;

/// <summary>
/// Its only fields are readonly references set in the constructor, so one instance can serve
/// several calls.
/// </summary>
public sealed class ArchiveService
{
    private readonly ResourceLimits _limits;
    private readonly IEventSink _events;
    /// <summary>
    /// Optional image check passed to capture and validation; when it is null, AnalyzeAsync rejects
    /// any archive holding image/png data.
    /// </summary>
    private readonly Action<ClipboardFormatData>? _validateImage;
    private readonly AtomicExport _atomic;

    public ArchiveService(ResourceLimits limits, IEventSink? events = null, TestHooks? hooks = null, Action<ClipboardFormatData>? validateImage = null, ProtectedExportJournal? journal = null, IAtomicFileOperations? fileOperations = null)
    {
        // Limits are validated before being stored, so a bad limit set fails at construction
        // rather than during a transfer.
        limits.Validate();
        _limits = limits;
        // A null sink stands in when none is given, so later Emit calls need no null checks.
        _events = events ?? new NullEventSink();
        _validateImage = validateImage;
        _atomic = new(hooks, journal, fileOperations);
    }

    public Task<TransferExportResult> ExportAsync(HistorySnapshot snapshot, string path, CancellationToken cancellationToken = default, IProgress<TransferProgress>? progress = null, string scopeKind = "all")
    {
        // The scope kind only labels the result event; any value outside the four names fails
        // before any work starts.
        if (scopeKind is not ("all" or "visible" or "selected" or "saved")) throw new ArgumentOutOfRangeException(nameof(scopeKind));
        // Capture runs on the caller's thread outside the try, so its failures surface directly
        // from ExportAsync and emit no result event.
        HistorySnapshot captured = TransferValidation.Capture(snapshot, _limits, _validateImage);
        // Task.Run gets CancellationToken.None so the body always starts and the catch can emit a
        // cancelled event; the caller's token is observed inside.
        return Task.Run(async () =>
        {
            try
            {
                ImportSummary summary = TransferValidation.Summary(captured.Items);
                List<(string Name, byte[] Data)> assets = [];
                List<ArchiveCard> cards = [.. captured.Items.Select(item => new ArchiveCard
                {
                    Id = item.Id,
                    Title = item.Title,
                    Source = item.Content.Source,
                    SourceExecutable = item.Content.SourceExecutable,
                    CreatedAt = item.CreatedAt.ToUniversalTime(),
                    LastCopiedAt = item.LastCopiedAt.ToUniversalTime(),
                    LastUsedAt = item.LastUsedAt?.ToUniversalTime(),
                    CopyCount = item.CopyCount,
                    UseCount = item.UseCount,
                    IsSaved = item.IsSaved,
                    IsPinned = item.IsPinned,
                    PinOrder = item.PinOrder,
                    ContentVersion = item.ContentVersion,
                    IsIncomplete = item.Content.IsIncomplete,
                    Representations = [.. item.Content.Representations.Select(value =>
                    {
                        // Every representation gets a new random name, so identical data in two
                        // items is stored as two separate assets.
                        string name = "assets/" + Guid.NewGuid().ToString("N") + ".bin";
                        assets.Add((name, value.Data));
                        // Byte length and uppercase hex SHA-256 are recorded so the reader can
                        // check each asset against the manifest.
                        return new ArchiveRepresentation { Format = value.Format, Asset = name, ByteLength = value.Data.Length, Sha256 = Convert.ToHexString(SHA256.HashData(value.Data)), Width = value.Width, Height = value.Height };
                    })]
                })];
                // The added one counts the manifest entry: with a limit of 100, 99 assets pass and
                // 100 assets fail.
                if (assets.Count + 1 > _limits.MaxArchiveEntries) throw new TransferException("archive.limit_exceeded");
                byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new ArchiveManifest { Format = "buffer.cliphist", Version = 1, CreatedAtUtc = DateTimeOffset.UtcNow, Cards = cards }, ArchiveFormat.Json);
                ArchivePreflight.Manifest(manifest, _limits);
                // The sum is taken in long, and the manifest size is subtracted from the limit:
                // with a limit of 1000 and a 200-byte manifest, assets may total at most 800
                // bytes.
                if (assets.Sum(asset => (long)asset.Data.Length) > _limits.MaxArchiveExpandedBytes - manifest.Length) throw new TransferException("archive.limit_exceeded");
                (string Path, bool AtomicFallback, string? CleanupWarning) written = await _atomic.WriteAsync(path, async (stream, token) =>
                {
                    using ZipArchive archive = new(stream, ZipArchiveMode.Create, leaveOpen: true);
                    // Entries are written in manifest-then-asset order; the reader looks entries
                    // up by name.
                    await WriteEntry(archive, "manifest.json", manifest, token).ConfigureAwait(false);
                    // Cancellation is checked between assets, and progress reports the count
                    // written so far against the total.
                    for (int index = 0; index < assets.Count; index++) { token.ThrowIfCancellationRequested(); await WriteEntry(archive, assets[index].Name, assets[index].Data, token).ConfigureAwait(false); progress?.Report(new TransferProgress("write", index + 1, assets.Count)); }
                }, FinalizeAsync, cancellationToken).ConfigureAwait(false);
                // The size is read from the path the atomic writer returns, which is the one
                // reported to the caller.
                long bytes = new FileInfo(written.Path).Length;
                // A successful write that needed the non-atomic fallback still counts as success,
                // with a reason code attached.
                EmitResult("archive.result", "success", written.AtomicFallback ? "archive.atomic_unsupported" : null, summary.ItemCount, summary.AssetCount, bytes, scopeKind);
                return new TransferExportResult(written.Path, summary.ItemCount, summary.AssetCount, bytes, written.AtomicFallback, written.CleanupWarning);
            }
            catch (Exception exception)
            {
                // Failures report zero counts; the reason is mapped by Reason, and the original
                // exception is rethrown.
                EmitResult("archive.result", exception is OperationCanceledException ? "cancelled" : "error", Reason(exception, "archive.write_failed"), 0, 0, 0, scopeKind);
                throw;
            }
        }, CancellationToken.None);

        // Receives a path from the atomic writer and re-reads it with the same analysis used for
        // import.
        async Task FinalizeAsync(string temporary, CancellationToken token)
        {
            // Image decoding is not required here, so exporting PNG items does not fail when no
            // validator was supplied.
            ArchiveAnalysis analysis = await AnalyzeCoreAsync(temporary, token, requireImageDecoder: false).ConfigureAwait(false);
            // Items must match in count and, pair by pair in order, in Id and content; any
            // difference throws archive.invalid.
            if (analysis.ValidatedItems.Count != captured.Items.Count || !analysis.ValidatedItems.Zip(captured.Items).All(pair => pair.First.Id == pair.Second.Id && pair.First.Content.ContentEquals(pair.Second.Content))) throw new TransferException("archive.invalid");
        }
    }

    public Task<ArchiveAnalysis> AnalyzeAsync(string path, CancellationToken cancellationToken = default)
        => Task.Run(async () =>
        {
            // Analysis alone detects no duplicates or conflicts, so those counts are always
            // reported as zero with mode "none".
            try { ArchiveAnalysis analysis = await AnalyzeCoreAsync(path, cancellationToken, requireImageDecoder: true).ConfigureAwait(false); _events.Emit("import.analysis", "success", null, new Dictionary<string, object?> { ["mode"] = "none", ["item_count"] = analysis.Summary.ItemCount, ["duplicate_count"] = 0, ["conflict_count"] = 0 }); return analysis; }
            catch (Exception exception) { _events.Emit("import.analysis", exception is OperationCanceledException ? "cancelled" : "rejected", Reason(exception, "archive.invalid"), new Dictionary<string, object?> { ["mode"] = "none", ["item_count"] = 0, ["duplicate_count"] = 0, ["conflict_count"] = 0 }); throw; }
        }, CancellationToken.None);

    private async Task<ArchiveAnalysis> AnalyzeCoreAsync(string path, CancellationToken token, bool requireImageDecoder)
    {
        // Keyed case-insensitively like the entry map; it holds every entry already read, so
        // shared assets are read once and the final sweep skips them.
        Dictionary<string, byte[]> cache = new(StringComparer.OrdinalIgnoreCase);
        // TransferException passes through unchanged, while parse and argument errors from the
        // zip, JSON, hex and cast code become archive.invalid.
        try
        {
            token.ThrowIfCancellationRequested();
            using FileStream source = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            // Preflight checks the raw stream against limits before ZipArchive parses the central
            // directory.
            ArchivePreflight.Zip(source, _limits);
            using ZipArchive archive = new(source, ZipArchiveMode.Read, leaveOpen: true);
            if (archive.Entries.Count > _limits.MaxArchiveEntries) throw new TransferException("archive.limit_exceeded");
            Dictionary<string, ZipArchiveEntry> entries = new(StringComparer.OrdinalIgnoreCase);
            long expanded = 0;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                token.ThrowIfCancellationRequested();
                ValidateEntryName(entry.FullName);
                // The map ignores case, so two names differing only in case count as duplicates
                // and are rejected.
                if (!entries.TryAdd(entry.FullName, entry)) throw new TransferException("archive.path_invalid");
                // Declared lengths are summed, and the subtraction avoids overflow: with a limit
                // of 1000 and 900 already counted, a 150-byte entry is rejected.
                if (entry.Length < 0 || entry.Length > _limits.MaxObjectBytes || entry.Length > _limits.MaxArchiveExpandedBytes - expanded) throw new TransferException("archive.limit_exceeded");
                // Directory entries, whose names end in a slash, must have no content.
                if (entry.FullName.EndsWith('/') && entry.Length != 0) throw new TransferException("archive.path_invalid");
                expanded += entry.Length;
            }
            // The lookup ignores case, but the name must match exactly, so "Manifest.json" is
            // rejected.
            if (!entries.TryGetValue("manifest.json", out ZipArchiveEntry? manifestEntry) || manifestEntry.FullName != "manifest.json") throw new TransferException("archive.invalid");
            byte[] manifestBytes = await ReadEntry(manifestEntry, token).ConfigureAwait(false);
            ArchivePreflight.Manifest(manifestBytes, _limits);
            ArchiveManifest manifest = JsonSerializer.Deserialize<ArchiveManifest>(manifestBytes, ArchiveFormat.Json) ?? throw new TransferException("archive.invalid");
            // Caching the manifest keeps the final sweep from streaming it a second time.
            cache["manifest.json"] = manifestBytes;
            List<HistoryItem> items = [];
            foreach (ArchiveCard card in manifest.Cards)
            {
                token.ThrowIfCancellationRequested();
                List<ClipboardFormatData> values = [];
                foreach (ArchiveRepresentation representation in card.Representations)
                {
                    ValidateEntryName(representation.Asset);
                    // Each asset must live under assets/, exist with exact casing and have exactly
                    // the declared length.
                    if (!representation.Asset.StartsWith("assets/", StringComparison.Ordinal) || !entries.TryGetValue(representation.Asset, out ZipArchiveEntry? entry) || entry.FullName != representation.Asset || entry.Length != representation.ByteLength) throw new TransferException("archive.invalid");
                    // The same byte array is reused for every representation that references this
                    // asset.
                    if (!cache.TryGetValue(representation.Asset, out byte[]? bytes)) cache[representation.Asset] = bytes = await ReadEntry(entry, token).ConfigureAwait(false);
                    string? checksum = representation.Sha256;
                    // The checksum must be 64 hex digits; either letter case is accepted.
                    if (checksum is null || checksum.Length != 64 || !checksum.All(Uri.IsHexDigit)) throw new TransferException("archive.checksum_mismatch");
                    // The decoded digest is compared with the SHA-256 of the bytes actually read.
                    if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(checksum), SHA256.HashData(bytes))) throw new TransferException("archive.checksum_mismatch");
                    values.Add(new(representation.Format, bytes, representation.Width, representation.Height));
                }
                items.Add(new()
                {
                    Id = card.Id,
                    Title = card.Title,
                    Content = new() { Source = card.Source, SourceExecutable = card.SourceExecutable, IsIncomplete = card.IsIncomplete, Representations = values },
                    CreatedAt = card.CreatedAt.ToUniversalTime(),
                    LastCopiedAt = card.LastCopiedAt.ToUniversalTime(),
                    LastUsedAt = card.LastUsedAt?.ToUniversalTime(),
                    CopyCount = card.CopyCount,
                    UseCount = card.UseCount,
                    IsSaved = card.IsSaved,
                    IsPinned = card.IsPinned,
                    PinOrder = card.PinOrder,
                    ContentVersion = card.ContentVersion
                });
            }
            // Entries no card references, directories included, are streamed and CRC-checked, so
            // corruption anywhere in the archive fails.
            foreach (ZipArchiveEntry entry in entries.Values.Where(value => !cache.ContainsKey(value.FullName))) await VerifyEntry(entry, token).ConfigureAwait(false);
            TransferValidation.Validate(items, _limits, _validateImage);
            // Only import analysis demands an image validator, and only when some item carries
            // image/png data.
            if (requireImageDecoder && _validateImage is null && items.Any(item => item.Content.Representations.Any(static value => value.Format == "image/png"))) throw new TransferException("archive.image_validation_required");
            token.ThrowIfCancellationRequested();
            return new ArchiveAnalysis(items, TransferValidation.Summary(items), "archive");
        }
        catch (TransferException) { throw; }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or FormatException or OverflowException or ArgumentException) { throw new TransferException("archive.invalid"); }
    }

    /// <summary>
    /// Rejects empty, rooted or backslash names, reserved characters, and any segment that is
    /// empty, "." or "..", or ends in a space or dot; one trailing slash is allowed, so "dir/"
    /// passes while "a//b" and "assets/../x" fail.
    /// </summary>
    internal static void ValidateEntryName(string name)
    {
        if (string.IsNullOrEmpty(name) || name[0] == '/' || name.Contains('\\') || name.IndexOfAny([':', '\0', '%', '<', '>', '"', '|', '?', '*']) >= 0) throw new TransferException("archive.path_invalid");
        if ((name.EndsWith('/') ? name[..^1] : name).Split('/').Any(part => string.IsNullOrEmpty(part) || part is "." or ".." || part.EndsWith(' ') || part.EndsWith('.'))) throw new TransferException("archive.path_invalid");
    }

    private static async Task WriteEntry(ZipArchive archive, string name, byte[] data, CancellationToken token)
    {
        using Stream output = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        // Data is written in 64 KiB slices; the last slice takes whatever remains.
        for (int offset = 0; offset < data.Length; offset += 64 * 1024) await output.WriteAsync(data.AsMemory(offset, Math.Min(64 * 1024, data.Length - offset)), token).ConfigureAwait(false);
    }

    private static async Task<byte[]> ReadEntry(ZipArchiveEntry entry, CancellationToken token)
    {
        // The checked cast throws OverflowException for lengths above int.MaxValue, which the
        // analysis maps to archive.invalid.
        byte[] data = new byte[checked((int)entry.Length)];
        using Stream stream = entry.Open();
        for (int offset = 0; offset < data.Length;)
        {
            int read = await stream.ReadAsync(data.AsMemory(offset, Math.Min(64 * 1024, data.Length - offset)), token).ConfigureAwait(false);
            // A stream that ends before the declared length is treated as a malformed archive.
            if (read == 0) throw new TransferException("archive.invalid"); offset += read;
        }
        // Extra bytes beyond the declared length, or a CRC differing from the one stored in the
        // entry, mean a checksum mismatch.
        if (stream.ReadByte() != -1 || Crc(data) != entry.Crc32) throw new TransferException("archive.checksum_mismatch");
        return data;
    }

    private static async Task VerifyEntry(ZipArchiveEntry entry, CancellationToken token)
    {
        using Stream stream = entry.Open();
        // The rented buffer may be larger than 64 KiB and is used in full; it is cleared on return
        // so entry data does not stay in the pool.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        try
        {
            long bytes = 0; uint crc = uint.MaxValue;
            for (int read; (read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), token).ConfigureAwait(false)) != 0;)
            {
                // Rejects a stream that yields more bytes than the entry declares, before they are
                // counted.
                if (read > entry.Length - bytes) throw new TransferException("archive.invalid");
                bytes += read;
                // Same table-driven CRC step as Crc, applied incrementally across reads.
                for (int index = 0; index < read; index++) crc = CrcTable[(crc ^ buffer[index]) & 255] ^ (crc >> 8);
            }
            if (bytes != entry.Length || (crc ^ 0xFFFFFFFF) != entry.Crc32) throw new TransferException("archive.checksum_mismatch");
        }
        finally { ArrayPool<byte>.Shared.Return(buffer, clearArray: true); }
    }
    /// <summary>
    /// Built once per process and shared by both CRC routines.
    /// </summary>
    private static readonly uint[] CrcTable = CreateCrcTable();
    /// <summary>
    /// Starts from all ones and inverts the result, matching the CRC-32 stored in each zip entry.
    /// </summary>
    private static uint Crc(byte[] data) { uint crc = uint.MaxValue; foreach (byte value in data) crc = CrcTable[(crc ^ value) & 255] ^ (crc >> 8); return crc ^ uint.MaxValue; }
    /// <summary>
    /// Each of the 256 entries is the byte value shifted through eight reflected polynomial steps.
    /// </summary>
    private static uint[] CreateCrcTable() { uint[] values = new uint[256]; for (uint index = 0; index < values.Length; index++) { uint crc = index; for (int bit = 0; bit < 8; bit++) crc = (crc & 1) == 0 ? crc >> 1 : 0xEDB88320 ^ (crc >> 1); values[index] = crc; } return values; }
    /// <summary>
    /// Every export event carries the same four fields so success and failure events share one
    /// shape.
    /// </summary>
    private void EmitResult(string name, string outcome, string? reason, int count, int assets, long bytes, string scope) => _events.Emit(name, outcome, reason, new Dictionary<string, object?> { ["scope_kind"] = scope, ["item_count"] = count, ["asset_count"] = assets, ["byte_count"] = bytes });
    /// <summary>
    /// Cancellation maps to operation.cancelled; archive.* codes pass through except
    /// image_validation_required, which becomes the fallback; for example, archive.limit_exceeded
    /// is kept, while an unrelated exception yields the fallback.
    /// </summary>
    internal static string Reason(Exception exception, string fallback) => exception is OperationCanceledException ? "operation.cancelled" : exception is TransferException transfer && transfer.Code.StartsWith("archive.", StringComparison.Ordinal) && transfer.Code != "archive.image_validation_required" ? transfer.Code : fallback;
}
