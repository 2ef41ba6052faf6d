/*
 * Keeps a journal of export operations, sealed with an IDataProtector. Each entry names the
 * temporary file an operation is writing and, once the export finishes, its final path.
 * RegisterAsync records a new empty temporary file, CompleteAsync marks it finished, RemoveAsync
 * drops an unfinished entry, CleanupAsync deletes leftover temporary files, and ReadKnownExports
 * lists finished paths. Every call except OwnsFile takes the single-slot gate, reads the whole
 * journal, changes it in memory and rewrites it, so calls on one instance run one at a time.
 * IsIndexComplete turns false when entries are dropped or an update fails, and the journal stores
 * that flag.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Buffer.Core;

namespace Buffer.Transfer;

public sealed class ProtectedExportJournal
{
    public const string FileName = "export-journal.dpapi";
    /// <summary>
    /// Temporary export files must be named with this prefix, the operation id in 32-digit form and
    /// .tmp, as OwnsFile checks.
    /// </summary>
    internal const string Prefix = ".buffer-transfer-v1-";
    /// <summary>
    /// Unknown JSON members are rejected and nesting is capped at 4, enough for the root object,
    /// Entries array and entry objects; violations raise JsonException, which Read turns into
    /// journal.invalid.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        MaxDepth = 4,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    private readonly string _path;
    private readonly IDataProtector _protector;
    /// <summary>
    /// An in-process semaphore, so it orders calls on this instance only.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly long _maximumBytes;
    private readonly int _maximumEntries;
    public string JournalPath => _path;
    /// <summary>
    /// Starts true, and because Read merges with AND and Write copies the merged value, it never
    /// returns to true once false on this instance.
    /// </summary>
    public bool IsIndexComplete { get; private set; } = true;
    /// <summary>
    /// A four-byte header written before the protected bytes; Read rejects files without it.
    /// </summary>
    private static ReadOnlySpan<byte> Magic => "BFJ1"u8;

    public ProtectedExportJournal(string profileRoot, IDataProtector protector, ResourceLimits? limits = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(profileRoot);
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        limits?.Validate();
        // Without limits, the caps are 32 MiB (33,554,432 bytes) for both the sealed file and the
        // decrypted JSON, and 50,001 entries.
        _maximumBytes = limits?.MaxObjectBytes ?? 32 * 1024 * 1024;
        _maximumEntries = limits?.MaxArchiveEntries ?? 50_001;
        // The profile root is made absolute here, so the journal path does not shift with the
        // current directory later.
        _path = Path.Combine(Path.GetFullPath(profileRoot), FileName);
    }

    public IReadOnlyList<string> ReadKnownExports()
    {
        _gate.Wait();
        try
        {
            // Only finished entries contribute, and paths that differ only in letter case count
            // once.
            return Read().Entries.Where(static entry => entry.CompletedPath is not null).Select(static entry => entry.CompletedPath!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        finally { _gate.Release(); }
    }

    internal async Task RegisterAsync(Entry entry, CancellationToken token)
    {
        // These checks run before the gate is taken, so the file must already exist, be empty and
        // pass OwnsFile when registration starts.
        if (!OwnsFile(entry) || new FileInfo(entry.Path).Length != 0) throw new TransferException("journal.identity_invalid");
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var state = Read();
            // Operation ids and temporary paths must both be unique against every entry, finished
            // ones included; paths are compared ignoring case.
            if (state.Entries.Any(value => value.OperationId == entry.OperationId || string.Equals(value.Path, entry.Path, StringComparison.OrdinalIgnoreCase))) throw new TransferException("journal.invalid");
            state.Entries.Add(entry);
            Write(state);
        }
        finally { _gate.Release(); }
    }

    internal async Task CompleteAsync(Guid operation, string finalPath)
    {
        var full = Path.GetFullPath(finalPath);
        // No cancellation token, so a completion waits for the gate however long it takes.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var state = Read();
            // Only an unfinished entry matches, so completing the same operation twice throws
            // journal.invalid.
            var index = state.Entries.FindIndex(entry => entry.OperationId == operation && entry.CompletedPath is null);
            if (index < 0) throw new TransferException("journal.invalid");
            state.Entries[index] = state.Entries[index] with { CompletedPath = full, CompletedAtUtc = DateTimeOffset.UtcNow };
            Write(state);
        }
        catch
        {
            // Any failure here can leave a finished export unrecorded, so the index is marked
            // incomplete.
            IsIndexComplete = false;
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    internal async Task RemoveAsync(Guid operation, CancellationToken token = default)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var state = Read();
            // Finished entries are never removed here, and the file is rewritten only when
            // something was removed.
            if (state.Entries.RemoveAll(entry => entry.OperationId == operation && entry.CompletedPath is null) > 0) Write(state);
        }
        finally { _gate.Release(); }
    }

    public async Task<ExportCleanupResult> CleanupAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            State state;
            // I/O, access and cryptographic failures while reading yield zero counts with
            // journal.invalid rather than an exception.
            try { state = Read(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { IsIndexComplete = false; return new(0, 0, 0, "journal.invalid"); }
            var incomplete = state.Entries.Count(static entry => entry.CompletedPath is null);
            var retained = new List<Entry>();
            var deleted = 0;
            var retainedUnsafe = 0;
            foreach (var entry in state.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (entry.CompletedPath is not null) { retained.Add(entry); continue; }
                if (!File.Exists(entry.Path))
                {
                    // An unfinished entry whose file is gone is dropped, and the index is flagged
                    // incomplete.
                    state.IndexIsComplete = false;
                    continue;
                }
                // A file that fails the ownership check stays on disk and keeps its entry, counted
                // as unsafe.
                if (!OwnsFile(entry)) { retained.Add(entry); retainedUnsafe++; continue; }
                try { File.Delete(entry.Path); deleted++; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // An undeletable file keeps its entry so a later cleanup can retry.
                    retained.Add(entry);
                    retainedUnsafe++;
                }
            }
            state.Entries = retained;
            try
            {
                Write(state);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                IsIndexComplete = false;
                // The counts still describe deletions already done on disk, even though the
                // journal was not updated.
                return new(incomplete, deleted, retainedUnsafe, "journal.write_failed");
            }
            // Example: three unfinished entries, two deleted and one locked, give (3, 2, 1,
            // journal.identity_invalid).
            return new(incomplete, deleted, retainedUnsafe, retainedUnsafe == 0 ? null : "journal.identity_invalid");
        }
        finally { _gate.Release(); }
    }

    internal static bool OwnsFile(Entry entry)
    {
        try
        {
            // The entry must be unfinished, with a nonempty id and an absolute, already normalized
            // path whose file name is the prefix, the id in N format and .tmp.
            if (entry.CompletedPath is not null || entry.OperationId == Guid.Empty || !Path.IsPathFullyQualified(entry.Path) || Path.GetFullPath(entry.Path) != entry.Path || Path.GetFileName(entry.Path) != $"{Prefix}{entry.OperationId:N}.tmp") return false;
            // The file must be a plain file, neither a directory nor a reparse point, with exactly
            // the creation time recorded at registration.
            if (!File.Exists(entry.Path) || (File.GetAttributes(entry.Path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 || File.GetCreationTimeUtc(entry.Path).Ticks != entry.CreationTimeUtcTicks) return false;
            // Every ancestor up to the root is checked, so a reparse point anywhere on the path
            // rejects the entry.
            for (DirectoryInfo? parent = new(Path.GetDirectoryName(entry.Path)!); parent is not null; parent = parent.Parent) { if ((parent.Attributes & FileAttributes.ReparsePoint) != 0) return false; }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return false; }
    }

    private State Read()
    {
        // No journal yet gives an empty state that still carries the in-memory flag.
        if (!File.Exists(_path)) return new() { IndexIsComplete = IsIndexComplete };
        byte[] data = [];
        try
        {
            // Size is checked before reading, so an oversized file is never loaded.
            if ((File.GetAttributes(_path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(_path).Length > _maximumBytes) throw new TransferException("journal.invalid");
            var sealedFile = File.ReadAllBytes(_path);
            // At least one byte must follow the header.
            if (sealedFile.Length < 5 || !sealedFile.AsSpan(0, 4).SequenceEqual(Magic)) throw new TransferException("journal.invalid");
            data = _protector.Unprotect(sealedFile[4..]);
            if (data.Length > _maximumBytes) throw new TransferException("journal.limit_exceeded");
            var reader = new Utf8JsonReader(data, new JsonReaderOptions { MaxDepth = 4 });
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) throw new TransferException("journal.invalid");
            var entries = 0;
            while (reader.Read()) if (reader.TokenType == JsonTokenType.StartObject && reader.CurrentDepth == 2 && ++entries > _maximumEntries) throw new TransferException("journal.limit_exceeded");
            var state = JsonSerializer.Deserialize<State>(data, Json) ?? throw new TransferException("journal.invalid");
            // Besides the count and unique ids, each entry needs a nonempty id, a path and
            // positive creation ticks, and, when finished, an absolute completed path and a
            // completion time.
            if (state.Version != 1 || state.Entries is null || state.Entries.Count > _maximumEntries || state.Entries.Any(entry => entry is null || entry.OperationId == Guid.Empty || string.IsNullOrWhiteSpace(entry.Path) || entry.CreationTimeUtcTicks <= 0 || (entry.CompletedPath is not null && (!Path.IsPathFullyQualified(entry.CompletedPath) || entry.CompletedAtUtc is null))) || state.Entries.Select(entry => entry.OperationId).Distinct().Count() != state.Entries.Count) throw new TransferException("journal.invalid");
            // A failure recorded only in memory is kept and written with the next journal.
            state.IndexIsComplete &= IsIndexComplete;
            IsIndexComplete = state.IndexIsComplete;
            return state;
        }
        catch (Exception ex) when (ex is JsonException or CryptographicException or ArgumentException) { throw new TransferException("journal.invalid"); }
        finally { CryptographicOperations.ZeroMemory(data); }
    }

    private void Write(State state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Over the entry cap, the oldest finished entries go first; if only unfinished ones
        // remain, the write fails with journal.limit_exceeded.
        while (state.Entries.Count > _maximumEntries)
        {
            var oldest = state.Entries.Where(static entry => entry.CompletedPath is not null).MinBy(static entry => entry.CompletedAtUtc) ?? throw new TransferException("journal.limit_exceeded");
            state.Entries.Remove(oldest);
            state.IndexIsComplete = false;
        }
        byte[] json = [];
        // A unique sibling name in the same directory as the journal, which the later replace or
        // move targets.
        var temporary = $"{_path}.new-{Guid.NewGuid():N}";
        try
        {
            json = JsonSerializer.SerializeToUtf8Bytes(state, Json);
            var envelope = _protector.Protect(json);
            if (envelope.Length + Magic.Length > _maximumBytes)
            {
                // Bytes to shed: with the default 33,554,432 cap and a 33,554,430-byte envelope,
                // 33,554,430 + 4 − 33,554,432 + 1 = 3.
                var compactionTarget = envelope.Length + Magic.Length - _maximumBytes + 1L;
                var reclaimed = 0L;
                foreach (var entry in state.Entries.Where(static entry => entry.CompletedPath is not null).OrderBy(static entry => entry.CompletedAtUtc).ToArray())
                {
                    // Each removal is estimated as the entry's serialized size plus one for its
                    // comma; the estimate is on plaintext, so the state is protected again and
                    // rechecked.
                    reclaimed += JsonSerializer.SerializeToUtf8Bytes(entry, Json).Length + 1;
                    state.Entries.Remove(entry);
                    state.IndexIsComplete = false;
                    if (reclaimed >= compactionTarget) break;
                }
                CryptographicOperations.ZeroMemory(json);
                json = JsonSerializer.SerializeToUtf8Bytes(state, Json);
                envelope = _protector.Protect(json);
                if (envelope.Length + Magic.Length > _maximumBytes) throw new TransferException("journal.limit_exceeded");
            }
            // CreateNew refuses to overwrite, and write-through plus Flush(true) push the bytes to
            // disk before the swap.
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                output.Write(Magic); output.Write(envelope); output.Flush(true);
            }
            // The journal is swapped in one step, so readers see either the old file or the new
            // one.
            if (File.Exists(_path)) File.Replace(temporary, _path, null); else File.Move(temporary, _path);
            // The in-memory flag follows only a successful write.
            IsIndexComplete = state.IndexIsComplete;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
            // After a successful swap the temporary name is gone; after a failure the partial file
            // is removed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// CreationTimeUtcTicks ties the entry to one specific file; CompleteAsync sets CompletedPath
    /// and CompletedAtUtc together.
    /// </summary>
    internal sealed record Entry(Guid OperationId, string Path, long CreationTimeUtcTicks, string? CompletedPath = null, DateTimeOffset? CompletedAtUtc = null);
    /// <summary>
    /// The shape of the protected JSON; Read accepts only Version 1.
    /// </summary>
    private sealed class State
    {
        public int Version { get; set; } = 1;
        public bool IndexIsComplete { get; set; } = true;
        public List<Entry> Entries { get; set; } = [];
    }
}
