/*
 * Loads size, count and age limits from JSON, validates them, and uses them to plan which unsaved
 * history items to drop. PlanCleanup first marks unsaved items older than the age cutoff, then
 * drops the oldest remaining unsaved items until card and byte totals fit. It reports whether the
 * quota can be met and which limit to name. ItemBytes gives the per-item size behind every byte
 * total.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Buffer.Core
{
    public sealed record ResourceLimits
    {
        public required int MaxCards { get; init; }
        public required long MaxLibraryBytes { get; init; }
        public required long MaxObjectBytes { get; init; }
        public required long MaxArchiveExpandedBytes { get; init; }
        public required long MaxDecodedPixels { get; init; }
        public required int MaxArchiveEntries { get; init; }
        public required int CaptureAttempts { get; init; }
        public required int CaptureDelayMilliseconds { get; init; }
        public required long MaxLogBytes { get; init; }
        public required long MaxPreviewCacheBytes { get; init; }
        public required int MaxUnsavedAgeDays { get; init; }
        public int MaxManagedBackups { get; init; } = 3;
        public long MaxManagedBackupBytes { get; init; } = 256L * 1024 * 1024;
        public void Validate()
        {
            // MaxObjectBytes must fit within MaxLibraryBytes, and MaxArchiveExpandedBytes must be
            // at least MaxObjectBytes. A zero delay is allowed, and a zero age turns off age
            // pruning in PlanCleanup.
            if (MaxCards < 1
 || MaxLibraryBytes < 1
 || MaxObjectBytes < 1
 || MaxObjectBytes > MaxLibraryBytes
 || MaxArchiveExpandedBytes < MaxObjectBytes
 || MaxDecodedPixels < 1
 || MaxArchiveEntries < 1
 || CaptureAttempts < 1
 || CaptureDelayMilliseconds < 0
 || MaxLogBytes < 1
 || MaxPreviewCacheBytes < 1
 || MaxUnsavedAgeDays < 0
 || MaxManagedBackups < 1
 || MaxManagedBackupBytes < 1)
            {
                throw new InvalidDataException("limits.invalid");
            }
        }
        public static ResourceLimits Load(string path)
        {
            // Property names match case-insensitively, and a JSON null document becomes
            // limits.missing.
            var value = JsonSerializer.Deserialize<ResourceLimits>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("limits.missing");
            value.Validate();
            return value;
        }
    }

    public sealed record CleanupPlan(long LibraryVersion, IReadOnlyList<Guid> ItemIds, bool CanMeetQuota, string LimitName, long Observed, long Configured);
    public static class RetentionPolicy
    {
        public static CleanupPlan PlanCleanup(HistorySnapshot snapshot, ResourceLimits limits, DateTimeOffset now, bool allowCleanup = true, IReadOnlyCollection<Guid>? preserve = null)
        {
            preserve ??= Array.Empty<Guid>();
            var removed = new HashSet<Guid>();
            var cards = snapshot.Items.Count;
            var bytes = snapshot.Items.Sum(ItemBytes);
            // Cards win over bytes, and age is named only when neither count is exceeded; with 120
            // cards against MaxCards 100, MaxCards is named even if bytes are also over.
            var limit = cards > limits.MaxCards ? "MaxCards" : bytes > limits.MaxLibraryBytes ? "MaxLibraryBytes" : "MaxUnsavedAgeDays";
            // For age, the oldest unsaved item's age is truncated to whole days (6.9 becomes 6),
            // or 0 when nothing is unsaved.
            var observed = limit == "MaxCards" ? cards : limit == "MaxLibraryBytes" ? bytes : (long)Math.Max(0, snapshot.Items.Where(x => !x.IsSaved).Select(x => (now - x.LastCopiedAt).TotalDays).DefaultIfEmpty(0).Max());
            var configured = limit == "MaxCards" ? limits.MaxCards : limit == "MaxLibraryBytes" ? limits.MaxLibraryBytes : limits.MaxUnsavedAgeDays;
            if (allowCleanup && limits.MaxUnsavedAgeDays > 0)
            {
                // Min caps the day count so AddDays cannot step below DateTimeOffset.MinValue.
                var cutoff = now.AddDays(-Math.Min(limits.MaxUnsavedAgeDays, (now - DateTimeOffset.MinValue).TotalDays));
                foreach (var item in snapshot.Items.Where(x => !x.IsSaved && !preserve.Contains(x.Id) && x.LastCopiedAt < cutoff))
                    if (removed.Add(item.Id)) { cards--; bytes -= ItemBytes(item); }
            }
            // Oldest first, with Id as a tie-break, keeps the removal order deterministic; saved
            // and preserved items are never picked.
            foreach (var item in snapshot.Items.Where(x => !x.IsSaved && !preserve.Contains(x.Id) && !removed.Contains(x.Id)).OrderBy(x => x.LastCopiedAt).ThenBy(x => x.Id))
            {
                if (cards <= limits.MaxCards && bytes <= limits.MaxLibraryBytes) break;
                // With cleanup disabled, nothing is removed and the plan only reports whether
                // current totals fit.
                if (!allowCleanup) break;
                removed.Add(item.Id); cards--; bytes -= ItemBytes(item);
            }
            // CanMeetQuota is false when saved or preserved items alone exceed the limits.
            return new CleanupPlan(snapshot.Version, removed.ToArray(), cards <= limits.MaxCards && bytes <= limits.MaxLibraryBytes, limit, observed, configured);
        }
        public static long ItemBytes(HistoryItem item)
        {
            // The throwing encoder rejects invalid UTF-16 such as lone surrogates, which surfaces
            // as history.metadata_invalid.
            var strict = new UTF8Encoding(false, true);
            try { return item.Content.ByteCount + strict.GetByteCount(item.Title ?? string.Empty) + strict.GetByteCount(item.Content.Source ?? string.Empty) + strict.GetByteCount(item.Content.SourceExecutable ?? string.Empty); }
            catch (EncoderFallbackException) { throw new HistoryOperationException("history.metadata_invalid"); }
        }
    }
}
