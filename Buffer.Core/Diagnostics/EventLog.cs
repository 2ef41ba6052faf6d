/*
 * Keeps the state of a JSON-Lines event log kept in a Logs folder under the profile root, writes a
 * metadata-only support report, and declares fixed lists of event names with their allowed field
 * keys, accepted field values and reason codes. The report copies the recent-event queue under
 * _sync, adds the counters and counts taken from settings, writes to a temporary file beside the
 * target, moves it into place, and then emits diagnostics.created. SensitiveDataAudit is separate:
 * it scans files for known values in three byte encodings, reading 64 KiB chunks and carrying a
 * tail forward so a match that crosses a chunk edge is still found.
 */
using System.Text;
using System.Text.Json;
using Buffer.Core;

namespace Buffer.Core.Diagnostics;

/// <summary>
/// Append-only, size-rotated JSON-Lines event log.
/// </summary>
public sealed partial class EventLog : IEventSink
{
    /// <summary>
    /// Full path of Logs/app.jsonl, fixed when the object is built.
    /// </summary>
    private readonly string _file;
    /// <summary>
    /// Size limit in bytes for the log file; the constructor rejects values below 1.
    /// </summary>
    private readonly long _maxBytes;
    /// <summary>
    /// _written and _redacted are read with Interlocked.Read, so a reader on another thread always
    /// gets a whole 64-bit value.
    /// </summary>
    private long _written;
    private long _redacted;
    /// <summary>
    /// Guards _recentEvents; the report copies the queue while holding it.
    /// </summary>
    private readonly object _sync = new();
    private readonly Queue<JsonElement> _recentEvents = new();

    /// <summary>
    /// Inside this class the name Path means this property, so the System.IO.Path type is written
    /// out in full wherever it is needed here.
    /// </summary>
    public string Path => _file;
    public bool Diagnostic { get; set; }
    public long LibraryVersion { get; set; }
    public long WrittenEvents => Interlocked.Read(ref _written);
    public long RedactedFields => Interlocked.Read(ref _redacted);
    /// <summary>
    /// Goes into the report as LastFailureReasonCode; only this class can set it.
    /// </summary>
    public string? LastFailureCode { get; private set; }

    public EventLog(string profileRoot, long maxBytes, bool diagnostic = false)
    {
        // The check runs before any directory is created, so a bad limit leaves nothing on disk.
        if (maxBytes < 1) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        var directory = System.IO.Path.Combine(profileRoot, "Logs");
        Directory.CreateDirectory(directory);
        _file = System.IO.Path.Combine(directory, "app.jsonl");
        _maxBytes = maxBytes;
        Diagnostic = diagnostic;
    }

    /// <summary>
    /// True for a boxed Guid or for a string that parses as one; any other value, null included,
    /// gives false and Guid.Empty.
    /// </summary>
    private static bool TryGuid(object? value, out Guid guid)
    {
        if (value is Guid direct)
        {
            guid = direct;
            return true;
        }

        return Guid.TryParse(value as string, out guid);
    }

    /// <summary>Writes a structured, metadata-only support report to one target.</summary>
    public void CreateAnonymousReport(
        string destination,
        int itemCount,
        long byteCount,
        AppSettings? settings = null)
    {
        // The snapshot is taken under the lock so serialization works on a fixed array while other
        // threads may still queue events.
        JsonElement[] events;
        lock (_sync)
            events = _recentEvents.ToArray();
        // Null settings become a null Settings object in the JSON; enums are written as their
        // names, and excluded executables are written only as a count, never their names.
        var preferences = settings is null ? null : new
        {
            Theme = settings.Theme.ToString(),
            Layout = settings.Layout.ToString(),
            settings.AlwaysOnTop,
            settings.SaveAllHistory,
            settings.Paused,
            settings.RejectUnknownSource,
            ExcludedExecutableCount = settings.ExcludedExecutables.Count,
            settings.CorrectLayout,
            settings.FuzzySearch,
            settings.Suggestions
        };
        // Default serializer options are used, so property names stay PascalCase as written; the
        // counters are read here, which can be later than the event snapshot.
        var report = new
        {
            SchemaVersion = 1,
            AppVersion = "0.1.0",
            OsVersion = Environment.OSVersion.Version.ToString(),
            RuntimeVersion = Environment.Version.ToString(),
            LibraryVersion,
            ItemCount = itemCount,
            ByteCount = byteCount,
            EventsWritten = WrittenEvents,
            RedactedFieldCount = RedactedFields,
            LastFailureReasonCode = LastFailureCode,
            PrivacyVersion = 1,
            Settings = preferences,
            Events = events
        };
        // A relative destination is resolved against the current directory, and its parent folder
        // is created so the temporary file can sit beside the target.
        var full = System.IO.Path.GetFullPath(destination);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        // The temporary name adds a 32-hex-digit suffix, for example "report.json.tmp-" followed
        // by the digits, so it stays in the same folder as the target.
        var temporary = full + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(temporary,
                JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }),
                new UTF8Encoding(false));
            // Overwrite is true, so an existing report at the target is replaced.
            File.Move(temporary, full, true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only removes a leftover
            // from a failed write or move; the exception still reaches the caller.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        // Reached only after the file is in place; included_event_count is the total WrittenEvents
        // counter, not the number of events in the snapshot.
        Emit("diagnostics.created", "success", fields: new Dictionary<string, object?>
        {
            ["included_event_count"] = WrittenEvents,
            ["redaction_version"] = 1
        });
    }

    // An explicit, closed schema and value allowlist for logged fields.
    private static readonly Dictionary<string, string[]> Schemas = new(StringComparer.Ordinal)
    {
        ["capture.accepted"] = new[] { "kind", "format_kinds", "byte_count", "item_id" },
        ["capture.deduplicated"] = new[] { "kind", "format_kinds", "byte_count", "item_id" },
        ["capture.skipped"] = new[] { "sequence_status" },
        ["capture.policy_changed"] = new[] { "paused", "exclude_rule_count", "unknown_source_policy" },
        ["clipboard.write"] = new[] { "item_id", "format_kinds" },
        ["paste.result"] = new[] { "target_validation", "input_attempted" },
        ["library.committed"] = new[] { "mutation_kind", "affected_count", "persisted_count" },
        ["library.recovered"] = new[] { "recovery_kind", "restored_count" },
        ["search.completed"] = new[] { "request_version", "result_count", "match_kinds", "duration" },
        ["async.discarded"] = new[] { "operation_kind", "expected_version", "actual_version" },
        ["hotkey.registration"] = new[] { "registration_outcome" },
        ["panel.visibility"] = new[] { "visible", "trigger_kind", "bounds_corrected", "layout_mode" },
        ["archive.result"] = new[] { "scope_kind", "item_count", "asset_count", "byte_count" },
        ["import.analysis"] = new[] { "mode", "item_count", "duplicate_count", "conflict_count" },
        ["import.result"] = new[] { "mode", "item_count", "duplicate_count", "conflict_count" },
        ["xlsx.result"] = new[] { "item_count", "picture_count", "text_part_count", "sheet_count", "byte_count" },
        ["limit.applied"] = new[] { "limit_name", "observed", "configured", "action_kind" },
        ["preview.result"] = new[] { "item_id", "cache_outcome" },
        ["operation.failed"] = new[] { "operation_kind", "error_code", "recoverable" },
        ["diagnostics.created"] = new[] { "included_event_count", "redaction_version" }
    };

    /// <summary>
    /// Compared case-insensitively, so "text" and "Text" both match; the set holds kind names,
    /// payload formats, clipboard format names, limit names and exception type names.
    /// </summary>
    private static readonly HashSet<string> SafeValues = new(StringComparer.OrdinalIgnoreCase)
    {
        "Text", "Image", "RichText", "Url", "Files", "text/plain", "text/html", "text/rtf", "image/png",
        "application/x-file-list", "CF_UNICODETEXT", "CF_DIB", "CF_DIBV5", "CF_HDROP", "HTML Format",
        "PNG", "Rich Text Format", "capture", "search", "preview", "copy", "paste", "import", "export",
        "archive", "xlsx", "save", "pin", "unpin", "unsave", "rename", "delete", "undo", "cleanup",
        "migration", "purge", "startup", "diagnostics", "storage", "restore", "settings", "clear", "usage", "merge",
        "replace", "all", "visible", "selected", "saved", "valid", "missing", "changed", "foreground_failed",
        "denied", "attempted", "manual", "hit", "miss", "recreated", "rejected", "error", "success", "conflict",
        "invalid", "registered", "released", "hotkey", "tray", "close", "escape", "layout_switch", "exit",
        "current", "own_write", "paused", "backup", "none", "compact", "preview", "exact", "prefix", "substring",
        "layout", "fuzzy", "recent", "split", "skip", "remove_unsaved", "refuse", "strict", "allow",
        "MaxCards", "MaxLibraryBytes", "MaxObjectBytes", "MaxArchiveExpandedBytes", "MaxDecodedPixels",
        "MaxArchiveEntries", "CaptureAttempts", "MaxLogBytes", "MaxPreviewCacheBytes", "MaxUnsavedAgeDays",
        "MaxManagedBackups", "MaxManagedBackupBytes", "ExcelCellCharacters", "ExcelCellLineFeeds",
        "remove_backup", "IOException", "UnauthorizedAccessException", "InvalidDataException", "JsonException", "CryptographicException",
        "SqliteException", "OperationCanceledException", "Win32Exception", "disk_full", "permission_denied",
        "corrupt", "invalid_data", "cancelled", "unknown"
    };
    /// <summary>
    /// Compared case-sensitively and exactly; every code has the form area.code.
    /// </summary>
    private static readonly HashSet<string> Reasons = new(StringComparer.Ordinal)
    {
        "async.version_changed", "diagnostics.redacted",
        "capture.busy", "capture.source_changed", "capture.sequence_changed", "capture.own_write",
        "capture.paused", "capture.excluded", "capture.unknown_source", "capture.unsupported",
        "capture.limit_exceeded", "capture.read_failed", "privacy.excluded_from_monitor",
        "privacy.history_forbidden", "clipboard.busy", "clipboard.source_changed", "clipboard.sequence_changed",
        "clipboard.limit_exceeded", "clipboard.write_failed", "clipboard.empty",
        "storage.disk_full", "storage.commit_failed", "storage.corrupt", "storage.version_unsupported",
        "storage.key_missing", "storage.recovered", "storage.read_failed", "storage.marker_failed",
        "protection.failed", "protection.key_missing", "capture.test_source_not_allowed",
        "clipboard.text_contains_nul", "paste.target_missing", "paste.target_changed", "paste.modifiers_down",
        "paste.focus_failed", "paste.input_denied", "paste.manual", "hotkey.conflict", "hotkey.invalid",
        "hotkey.registration_failed", "archive.invalid", "archive.version_unsupported", "archive.path_invalid",
        "archive.checksum_mismatch", "archive.limit_exceeded", "archive.cancelled", "archive.write_failed", "archive.target_exists",
        "archive.atomic_unsupported",
        "import.version_changed", "import.invalid", "operation.cancelled", "operation.failed",
        "limit.cards", "limit.library", "limit.object", "limit.pixels", "preview.invalid", "preview.stale",
        "logging.write_failed",
        "archive.image_validation_required", "clipboard.rtf_transport_invalid", "clipboard.service_stopped", "import.backup_required",
        "journal.identity_invalid", "journal.invalid", "journal.limit_exceeded", "journal.write_failed",
        "operation.busy", "operation.not_ready", "operation.rejected", "protection.envelope_invalid",
        "protection.key_invalid", "purge.confirmation_required", "purge.failed", "purge.not_ready", "purge.partial",
        "purge.path_invalid", "recovery.backup_limit", "recovery.backup_quota", "recovery.confirmation_required",
        "recovery.failed", "recovery.invalid_backup", "recovery.journal_invalid", "recovery.key_missing",
        "recovery.not_ready", "recovery.not_selected", "recovery.original_missing", "recovery.originals_limit",
        "recovery.path_invalid", "recovery.reopen_failed", "recovery.verification_failed", "recovery.cleanup_failed",
        "storage.database_missing", "storage.duplicate_identity",
        "storage.injected_write_failure", "storage.invalid_data", "storage.metadata_invalid",
        "storage.permission_denied", "storage.record_identity_mismatch", "storage.record_invalid",
        "storage.record_limit_exceeded", "storage.representation_invalid", "storage.schema_invalid",
        "storage.startup_failed", "storage.version_changed", "storage.write_failed"
    };
}

/// <summary>A location of one known value inside one file. Never the value itself.</summary>
public sealed record LeakFinding(string FileName, int KnownValueIndex);

/// <summary>
/// Scans files byte-wise for known sensitive values (plain and JSON-string
/// escaped, UTF-8 and UTF-16). Bounded memory via chunked reads with an
/// overlap window, so a large preview payload cannot absorb the whole file.
/// </summary>
public static class SensitiveDataAudit
{
    /// <summary>
    /// Returns, for each file, each index into knownValues found at least once, paired with the
    /// file name only. Empty values are skipped but keep their original index: with ["", "abc"], a
    /// hit on "abc" is reported as index 1.
    /// </summary>
    public static IReadOnlyList<LeakFinding> FindLeaks(IEnumerable<string> files, IReadOnlyList<string> knownValues)
    {
        // Each value is searched as UTF-8, as UTF-16 little-endian, and as UTF-8 of its
        // JSON-escaped form, so text stored inside a JSON string (a quote written as \") is still
        // found.
        var encodings = knownValues
            .Select((text, index) => (text, index))
            .Where(x => x.text.Length > 0)
            .SelectMany(x => new[]
            {
                (bytes: Encoding.UTF8.GetBytes(x.text), x.index),
                (bytes: Encoding.Unicode.GetBytes(x.text), x.index),
                (bytes: Encoding.UTF8.GetBytes(JsonEncodedText.Encode(x.text).ToString()), x.index)
            })
            .ToArray();
        // With no non-empty values, no file is opened.
        if (encodings.Length == 0) return Array.Empty<LeakFinding>();
        // This is the longest pattern minus one byte, the most bytes a match can leave in the
        // previous chunk while still ending in the next; a 10-byte pattern needs 9 carried bytes.
        var longest = encodings.Max(x => x.bytes.Length) - 1;
        // Caps the carried tail, and with it the buffer, at about 1 MiB.
        if (longest > 1024 * 1024)
            throw new ArgumentException("diagnostics.audit_pattern_too_large", nameof(knownValues));

        var findings = new List<LeakFinding>();
        foreach (var path in files)
        {
            // The share flags let the scan open a file that another handle is still writing to or
            // may delete.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
            // Room for the carried tail plus one full 64 KiB read placed after it.
            var chunk = new byte[64 * 1024 + longest];
            var carry = 0;
            // Per-file set, so each value is reported at most once per file however many times it
            // appears.
            var seen = new HashSet<int>();
            int read;
            // Each read lands just after the carried bytes; the loop ends when Read returns 0 at
            // end of file.
            while ((read = stream.Read(chunk, carry, 64 * 1024)) > 0)
            {
                var length = carry + read;
                // The whole valid window is searched, carry included; a match found again inside
                // the carry is absorbed by the set.
                foreach (var candidate in encodings)
                    if (chunk.AsSpan(0, length).IndexOf(candidate.bytes) >= 0) seen.Add(candidate.index);
                // A short window carries everything it has: with longest 9 and a first read of 5
                // bytes, all 5 bytes are kept.
                carry = Math.Min(longest, length);
                // Moves the tail to the start of the buffer; Span CopyTo handles the overlapping
                // ranges.
                chunk.AsSpan(length - carry, carry).CopyTo(chunk);
            }
            findings.AddRange(seen.Select(index => new LeakFinding(Path.GetFileName(path), index)));
        }
        return findings;
    }
}
