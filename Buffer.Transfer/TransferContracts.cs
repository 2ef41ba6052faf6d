/*
 * Validates clipboard history snapshots before transfer and exports them as a spreadsheet package.
 * Capture deep-copies a snapshot's items and runs Validate, which checks identity, counters,
 * content policy and byte budgets, turning failures into TransferException codes. XlsxExporter
 * captures on the calling thread, so bad input fails before any work is scheduled. It then
 * converts each item on a pool thread, writes and verifies the package through AtomicExport, and
 * emits a result event whether the export succeeds or fails. ArchiveAnalysis and ImportPlan keep
 * private deep copies, exposing them directly inside the assembly and as fresh copies outside it.
 */
using Buffer.Core;
using Buffer.Core.Diagnostics;
using System.Buffers;
using System.Data;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml.Schema;
namespace Buffer.Transfer;

public sealed record RecoveryBackupInfo(string Path, string KeyPath, long LibraryVersion, int ItemCount)
{
    /// <summary>
    /// Alias that returns Path unchanged.
    /// </summary>
    public string SnapshotPath => Path;
}
public sealed record ImportResult(long LibraryVersion, int ItemCount, int DuplicateCount, int ConflictCount, RecoveryBackupInfo Backup);

public sealed class ArchiveAnalysis
{
    private readonly HistoryItem[] _items;
    /// <summary>
    /// Returns the stored copies without copying; code in this assembly must treat them as
    /// read-only.
    /// </summary>
    internal IReadOnlyList<HistoryItem> ValidatedItems => _items;
    /// <summary>
    /// Every read builds a new list of deep copies, so callers cannot change the analysis, at the
    /// cost of one copy per item per read.
    /// </summary>
    public IReadOnlyList<HistoryItem> Items => [.. _items.Select(item => item.DeepCopy())];
    public ImportSummary Summary { get; }
    public string SourceKind { get; }
    internal ArchiveAnalysis(IReadOnlyList<HistoryItem> items, ImportSummary summary, string sourceKind)
    {
        // Copying on entry keeps later changes to the caller's list or items from reaching the
        // analysis.
        _items = [.. items.Select(item => item.DeepCopy())];
        Summary = summary;
        SourceKind = sourceKind;
    }
}
public sealed class ImportPlan
{
    private readonly HistoryItem[] _items;
    internal IReadOnlyList<HistoryItem> ValidatedItems => _items;
    public IReadOnlyList<HistoryItem> Items => [.. _items.Select(item => item.DeepCopy())];
    public long ExpectedVersion { get; }
    public ImportSummary Summary { get; }
    /// <summary>
    /// Copies the analysis items again, so a plan and its analysis never share item instances.
    /// </summary>
    internal ImportPlan(ArchiveAnalysis analysis, long version, ImportSummary summary)
    { _items = [.. analysis.ValidatedItems.Select(item => item.DeepCopy())]; ExpectedVersion = version; Summary = summary; }
}

internal static class TransferValidation
{
    /// <summary>
    /// The second argument makes GetByteCount throw on invalid UTF-16 such as a lone surrogate;
    /// that exception is an ArgumentException and becomes archive.invalid below.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    public static HistorySnapshot Capture(HistorySnapshot snapshot, ResourceLimits limits, Action<ClipboardFormatData>? validateImage = null)
    {
        // A negative version is rejected along with a null snapshot or item list.
        if (snapshot is null || snapshot.Items is null || snapshot.Version < 0) { throw new TransferException("archive.invalid"); }
        // A null item throws from inside the Select. Validating the copies means the checked
        // objects are exactly the ones returned.
        HistoryItem[] items = [.. snapshot.Items.Select(item => item?.DeepCopy() ?? throw new TransferException("archive.invalid"))];
        Validate(items, limits, validateImage);
        return new HistorySnapshot(snapshot.Version, items);
    }

    public static void Validate(IReadOnlyList<HistoryItem> items, ResourceLimits limits, Action<ClipboardFormatData>? validateImage = null)
    {
        // The count limit is checked before any per-item work.
        if (items.Count > limits.MaxCards) { throw new TransferException("archive.limit_exceeded"); }
        var ids = new HashSet<Guid>();
        long expanded = 0;
        foreach (HistoryItem item in items)
        {
            // Each item needs a non-empty Id not seen earlier in the list, non-null title and
            // content, CopyCount of at least 1, non-negative UseCount and ContentVersion of at
            // least 1. A pinned item must also be saved.
            if (item is null || item.Id == Guid.Empty || !ids.Add(item.Id) || item.Title is null || item.Content is null || item.CopyCount < 1
                || item.UseCount < 0 || item.ContentVersion < 1 || (item.IsPinned && !item.IsSaved))
            { throw new TransferException("archive.invalid"); }
            // TransferException is rethrown as is, so limit_exceeded keeps its code; the listed
            // data and argument exceptions map to archive.invalid.
            try
            {
                ContentPolicy.Validate(item.Content, limits);
                // Counts content bytes plus the UTF-8 lengths of title, source and executable,
                // with a null source or executable counting as zero.
                long itemBytes = checked(item.Content.ByteCount + Utf8.GetByteCount(item.Title) + Utf8.GetByteCount(item.Content.Source ?? "") + Utf8.GetByteCount(item.Content.SourceExecutable ?? ""));
                // Comparing with the remaining budget avoids overflowing the running total: with a
                // budget of 100 and 70 used, a 40-byte item fails because 40 > 30.
                if (itemBytes > limits.MaxObjectBytes || itemBytes > limits.MaxArchiveExpandedBytes - expanded)
                { throw new TransferException("archive.limit_exceeded"); }
                expanded += itemBytes;
                if (validateImage is not null)
                {
                    // Each PNG representation goes to the callback as a deep copy, so the callback
                    // cannot alter the item.
                    foreach (ClipboardFormatData image in item.Content.Representations.Where(value => value.Format == "image/png"))
                    { validateImage(image.DeepCopy()); }
                }
            }
            catch (TransferException) { throw; }
            catch (InvalidDataException) { throw new TransferException("archive.invalid"); }
            catch (ArgumentException) { throw new TransferException("archive.invalid"); }
            catch (NotSupportedException) { throw new TransferException("archive.invalid"); }
        }
    }
    /// <summary>
    /// Reports item count, total representations and total content bytes; the last two fields are
    /// always zero here.
    /// </summary>
    public static ImportSummary Summary(IReadOnlyList<HistoryItem> items) => new(items.Count, items.Sum(item => item.Content.Representations.Count), items.Sum(item => item.Content.ByteCount), 0, 0);
}
public sealed class XlsxExporter
{
    private readonly ResourceLimits _limits;
    private readonly Buffer.Core.IEventSink _events;
    private readonly Action<ClipboardFormatData>? _validateImage;
    private readonly AtomicExport _atomic;
    private readonly Buffer.Transfer.Probe.XlsxProbeLimits _packageLimits;
    /// <summary>
    /// Default package limits are 32767 cell units, 253 line feeds and 1048576 rows. Supplied
    /// limits above any of these throw.
    /// </summary>
    public XlsxExporter(ResourceLimits limits, Buffer.Core.IEventSink? events = null, TestHooks? hooks = null, Action<ClipboardFormatData>? validateImage = null, ProtectedExportJournal? journal = null, IAtomicFileOperations? fileOperations = null,
        Buffer.Transfer.Probe.XlsxProbeLimits? packageLimits = null)
    { limits.Validate(); _limits = limits; _events = events ?? new NullEventSink(); _validateImage = validateImage; _atomic = new AtomicExport(hooks, journal, fileOperations); _packageLimits = packageLimits ?? new Buffer.Transfer.Probe.XlsxProbeLimits(32767, 253, 1048576); if (_packageLimits.MaxCellUnits > 32767 || _packageLimits.MaxLineFeeds > 253 || _packageLimits.MaxRowsPerSheet > 1048576) { throw new ArgumentOutOfRangeException(nameof(packageLimits)); } }
    public Task<TransferExportResult> ExportAsync(HistorySnapshot snapshot, string path, CancellationToken cancellationToken = default, IProgress<TransferProgress>? progress = null)
    {
        // Runs before Task.Run, so validation errors throw from ExportAsync itself rather than
        // from the returned task.
        HistorySnapshot captured = TransferValidation.Capture(snapshot, _limits, _validateImage);
        // CancellationToken.None ensures the delegate always starts and reports its outcome;
        // cancellation reaches the work through WriteAsync.
        return Task.Run(async () =>
        {
            try
            {
                Buffer.Transfer.Probe.XlsxProbeItem[] items = [.. captured.Items.Select(ToPackageItem)];
                // The write callback sets package, which is read only after WriteAsync completes.
                // The verify callback rechecks the temporary file against the same items and
                // limits, reports verify progress 0 of 1 and then 1 of 1, and throws
                // archive.invalid on failure.
                Buffer.Transfer.Probe.XlsxProbeResult? package = null;
                (string finalPath, bool usedCopy, string? warning) = await _atomic.WriteAsync(path,
                    (stream, token) => { package = Buffer.Transfer.Packaging.XlsxPackageWriter.WritePackage(stream, items, _packageLimits, token, progress, _limits.MaxArchiveExpandedBytes); return Task.CompletedTask; },
                    (temporary, token) => { token.ThrowIfCancellationRequested(); progress?.Report(new TransferProgress("verify", 0, 1)); if (!Buffer.Transfer.Packaging.XlsxPackageWriter.Verify(temporary, items, _packageLimits, _limits.MaxArchiveExpandedBytes).Success) throw new TransferException("archive.invalid"); progress?.Report(new TransferProgress("verify", 1, 1)); return Task.CompletedTask; }, cancellationToken).ConfigureAwait(false);
                // Size is taken from the final file, which may be a copy when atomic replacement
                // was unavailable.
                long size = new FileInfo(finalPath).Length;
                _events.Emit("xlsx.result", "success", usedCopy ? "archive.atomic_unsupported" : null, new Dictionary<string, object?> { ["item_count"] = package!.ItemCount, ["picture_count"] = package.PictureCount, ["text_part_count"] = package.TextPartCount, ["sheet_count"] = package.SheetCount, ["byte_count"] = size });
                string[] fields = items.SelectMany(item => new string[] { item.Text, item.Title }.Concat(item.Metadata?.Values ?? Enumerable.Empty<string>())).ToArray();
                // DefaultIfEmpty makes both maxima 0 when there are no items. The text "a\nb\nc"
                // counts as 5 characters and 2 line feeds.
                int maxChars = fields.Select(value => value.Length).DefaultIfEmpty().Max(), maxLines = fields.Select(text => text.Count(value => value == '\n')).DefaultIfEmpty().Max();
                // These limit events only report oversized values observed in the input. They are
                // emitted after the package has been written.
                if (maxChars > _packageLimits.MaxCellUnits) { _events.Emit("limit.applied", "success", null, new Dictionary<string, object?> { ["limit_name"] = "ExcelCellCharacters", ["observed"] = maxChars, ["configured"] = _packageLimits.MaxCellUnits, ["action_kind"] = "split" }); }
                if (maxLines > _packageLimits.MaxLineFeeds) { _events.Emit("limit.applied", "success", null, new Dictionary<string, object?> { ["limit_name"] = "ExcelCellLineFeeds", ["observed"] = maxLines, ["configured"] = _packageLimits.MaxLineFeeds, ["action_kind"] = "split" }); }
                return new TransferExportResult(finalPath, package!.ItemCount, package.PictureCount, size, usedCopy, warning, package.TextPartCount, package.SheetCount);
            }
            catch (Exception problem) { _events.Emit("xlsx.result", problem is OperationCanceledException ? "cancelled" : "error", ArchiveService.Reason(problem, "archive.write_failed"), new Dictionary<string, object?> { ["item_count"] = 0, ["picture_count"] = 0, ["text_part_count"] = 0, ["sheet_count"] = 0, ["byte_count"] = 0 }); throw; }
        }, CancellationToken.None);
    }
    /// <summary>
    /// Maps a history item to the package row shape, using only the first PNG representation as its
    /// picture.
    /// </summary>
    private static Buffer.Transfer.Probe.XlsxProbeItem ToPackageItem(HistoryItem item)
    {
        ClipboardFormatData? image = item.Content.Representations.FirstOrDefault(value => value.Format == "image/png");
        IReadOnlyList<string> files;
        // FilePaths are used only when a file-list representation exists; otherwise the item has
        // no files.
        if (!item.Content.Representations.Any(value => value.Format == "application/x-file-list"))
        {
            files = [];
        }
        else
        {
            files = item.Content.FilePaths;
        }
        // When there are files, their paths joined by CRLF replace the item's text.
        string text = files.Count > 0 ? string.Join("\r\n", files) : item.Content.Text;
        // Labels are localized strings. Timestamps are converted to UTC in invariant round-trip
        // format, and a missing lastUsedAt becomes an empty string.
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {["kind"] = item.Kind switch { ContentKind.Image => "Изображение", ContentKind.RichText => "Форматированный текст", ContentKind.Url => "Ссылка", ContentKind.Files => "Файлы", _ => "Текст" },
         ["source"] = item.Content.Source ?? "", ["createdAt"] = item.CreatedAt.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture), ["lastCopiedAt"] = item.LastCopiedAt.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture), ["lastUsedAt"] = item.LastUsedAt?.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? "",
         ["saved"] = item.IsSaved ? "Да" : "Нет", ["pinned"] = item.IsPinned ? "Да" : "Нет", ["copyCount"] = item.CopyCount.ToString(System.Globalization.CultureInfo.InvariantCulture), ["useCount"] = item.UseCount.ToString(System.Globalization.CultureInfo.InvariantCulture), ["files"] = files.Count == 0 ? "" : $"{files.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} файлов; содержимое внешних файлов не вложено" };
        // Items without an image get null data and zero width and height.
        return new Buffer.Transfer.Probe.XlsxProbeItem(item.Id.ToString("D"), item.Title, text, image?.Data, image?.Width ?? 0, image?.Height ?? 0, metadata);
    }
}
