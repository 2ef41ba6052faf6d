/*
 * Emit strips each event down to allowlisted fields and safe values, adding what it drops to the
 * shared _redacted counter. Failures, and successes in diagnostic mode only, become one JSON line
 * that is appended to the log file under _sync. The same lock covers rotation and the in-memory
 * queue of recent entries, while _written counts lines that reached the file.
 */
using System.Text;
using System.Text.Json;

namespace Buffer.Core.Diagnostics;

public sealed partial class EventLog
{
    /// <summary>
    /// Caps _recentEvents: once a 201st entry is queued, the oldest one is dropped, so at most 200
    /// stay in memory.
    /// </summary>
    private const int RecentLimit = 200;

    /// <summary>
    /// Keeps only allowlisted fields and values, appends one JSON line and rotates the file past
    /// the size cap. Success events are written only in diagnostic mode; a write failure is
    /// recorded, never thrown.
    /// </summary>
    public void Emit(
        string eventName,
        string outcome = "success",
        string? reasonCode = null,
        IReadOnlyDictionary<string, object?>? fields = null)
    {
        try
        {
            long redacted = 0;
            if (!SafeValues.Contains(outcome)) { outcome = "unknown"; redacted++; }
            // An unlisted reason is replaced rather than removed, so a failure still carries a
            // code.
            if (reasonCode is not null && !Reasons.Contains(reasonCode)) { reasonCode = "diagnostics.redacted"; redacted++; }
            // An event missing from Schemas gets an empty allowlist, so each of its fields is
            // redacted and its name is logged as "unknown".
            var known = Schemas.TryGetValue(eventName, out var names);
            var allowed = names ?? [];
            var kept = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var (name, value) in fields ?? new Dictionary<string, object?>())
            {
                // A field outside the allowlist is dropped whatever its value.
                if (!allowed.Contains(name, StringComparer.Ordinal)) { redacted++; continue; }
                switch (value)
                {
                    case null or bool or Guid or byte or short or int or long or uint or ulong or float or double or decimal:
                        kept[name] = value;
                        break;
                    // A string that is not a safe value falls through to default, because a string
                    // is not an IEnumerable of strings.
                    case string text when SafeValues.Contains(text):
                        kept[name] = text;
                        break;
                    // Example: ["x", "y", "z"] with only y unsafe keeps ["x", "z"] and adds 1 to
                    // redacted.
                    case IEnumerable<string> values:
                        var all = values.ToArray();
                        var safe = all.Where(SafeValues.Contains).ToArray();
                        redacted += all.Length - safe.Length;
                        kept[name] = safe;
                        break;
                    default:
                        redacted++;
                        break;
                }
            }
            // Interlocked keeps concurrent Emit calls from losing counts.
            if (redacted > 0) Interlocked.Add(ref _redacted, redacted);
            var failed = outcome != "success";
            // A failure without a reason leaves the earlier LastFailureCode in place.
            if (failed && reasonCode is not null) LastFailureCode = reasonCode;
            // A success outside diagnostic mode stops here, so it is counted for redactions but
            // neither written nor queued.
            if (!failed && !Diagnostic) return;
            var entry = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
            {
                ["time"] = DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                ["event"] = known ? eventName : "unknown",
                ["outcome"] = outcome,
                ["reason"] = reasonCode,
                ["fields"] = kept
            });
            // The newline makes each entry its own line, and its byte count is what the size check
            // adds.
            var line = Encoding.UTF8.GetBytes(entry.GetRawText() + "\n");
            lock (_sync)
            {
                // The current file moves to app.jsonl.1 before a line would take it past the cap.
                if (File.Exists(_file) && new FileInfo(_file).Length + line.Length > _maxBytes)
                    File.Move(_file, _file + ".1", overwrite: true);
                // The share flags let other handles read the log, or rename or delete it, while
                // this append is open.
                using (var stream = new FileStream(_file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    stream.Write(line);
                // The entry is queued only after its write succeeded.
                _recentEvents.Enqueue(entry);
                while (_recentEvents.Count > RecentLimit) _recentEvents.Dequeue();
            }
            Interlocked.Increment(ref _written);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only I/O, access and unsupported-path errors are absorbed here, and the entry is
            // then neither written nor queued.
            LastFailureCode = "logging.write_failed";
        }
    }
}
