/*
 * Keeps notes in memory, keyed by Id, and saves them as one JSON document. The document is passed
 * through the protector and written to a single file under the profile root. LoadAsync must finish
 * first, because every other public member except the counters throws through EnsureLoaded until
 * it has. Each edit raises _version. SaveAsync copies the notes under _sync, writes the file
 * outside the lock, then records that copy's version as saved. _sync guards the dictionary and
 * both counters, while _writeGate lets only one save run at a time.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Buffer.Core;

public sealed record Note
{
    public Guid Id { get; init; }
    public string Text { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed class NoteStore
{
    public const string FileName = "notes.dpapi";
    /// <summary>
    /// Truncate applies this limit on load and on every stored edit, so longer text keeps only its
    /// first 200000 chars.
    /// </summary>
    public const int MaxNoteChars = 200000;
    /// <summary>
    /// Checked only when Upsert adds a new Id; edits to existing notes are not limited by it.
    /// </summary>
    public const int MaxNotes = 5000;

    private const int SchemaVersion = 1;
    private readonly string _path;
    private readonly IDataProtector _protector;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly object _sync = new();
    private readonly Dictionary<Guid, Note> _notes = [];
    /// <summary>
    /// _savedVersion holds the _version last loaded or written; when the two are equal there is
    /// nothing to save.
    /// </summary>
    private long _version;
    private long _savedVersion;

    public NoteStore(string profileRoot, IDataProtector protector)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(profileRoot);
        ArgumentNullException.ThrowIfNull(protector);
        _path = Path.Combine(Path.GetFullPath(profileRoot), FileName);
        _protector = protector;
    }

    public string FilePath => _path;

    public bool IsLoaded { get; private set; }

    public bool HasUnsavedChanges
    {
        get
        {
            lock (_sync)
            {
                return _version != _savedVersion;
            }
        }
    }

    public IReadOnlyList<Note> Notes
    {
        get
        {
            lock (_sync)
            {
                // Returns a copied array, newest edit first with ties broken by Id, so callers can
                // enumerate it without holding the lock.
                return _notes.Values.OrderByDescending(x => x.UpdatedAt).ThenBy(x => x.Id).ToArray();
            }
        }
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _notes.Clear();
        if (File.Exists(_path))
        {
            var protectedBytes = await File.ReadAllBytesAsync(_path, cancellationToken).ConfigureAwait(false);
            // Unprotect and JSON parsing run on the thread pool; a document that parses to null
            // becomes an empty one.
            var document = await Task.Run(() => JsonSerializer.Deserialize<NoteDocument>(_protector.Unprotect(protectedBytes)), cancellationToken).ConfigureAwait(false) ?? new NoteDocument();
            // Entries with an empty Id or blank text are dropped; if an Id repeats, the later
            // entry wins.
            foreach (var note in document.Notes.Where(x => x.Id != Guid.Empty && !string.IsNullOrWhiteSpace(x.Text)))
            {
                _notes[note.Id] = note with { Text = Truncate(note.Text) };
            }
        }
        lock (_sync)
        {
            // Freshly loaded data counts as saved, so HasUnsavedChanges is false right after a
            // load.
            _savedVersion = _version;
            IsLoaded = true;
        }
    }

    public Note? Upsert(Guid id, string text)
    {
        EnsureLoaded();
        ArgumentNullException.ThrowIfNull(text);
        // Blank text deletes the note instead of storing it, and returns null even when no note
        // had that Id.
        if (string.IsNullOrWhiteSpace(text))
        {
            Delete(id);
            return null;
        }
        lock (_sync)
        {
            var now = DateTimeOffset.UtcNow;
            if (_notes.TryGetValue(id, out var existing))
            {
                // Unchanged text returns the existing note without touching UpdatedAt or _version,
                // so it does not mark the store dirty.
                if (existing.Text == text)
                {
                    return existing;
                }
                return Store(existing with { Text = Truncate(text), UpdatedAt = now });
            }
            // With 5000 notes, a new Id throws, but editing an existing note still succeeds.
            if (_notes.Count >= MaxNotes)
            {
                throw new HistoryOperationException("notes.limit_reached");
            }
            return Store(new Note { Id = id, Text = Truncate(text), CreatedAt = now, UpdatedAt = now });
        }
    }

    public bool Delete(Guid id)
    {
        EnsureLoaded();
        lock (_sync)
        {
            if (!_notes.Remove(id))
            {
                return false;
            }
            // Only an actual removal marks the store dirty.
            _version++;
            return true;
        }
    }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        EnsureLoaded();
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            long version;
            NoteDocument document;
            lock (_sync)
            {
                // Nothing has changed since the last load or save, so no file is written.
                if (_version == _savedVersion)
                {
                    return;
                }
                // The version is captured together with the copy; edits made during the write
                // raise _version further and stay unsaved.
                version = _version;
                document = new()
                {
                    SchemaVersion = SchemaVersion,
                    Notes = _notes.Values.OrderBy(x => x.CreatedAt).ToArray()
                };
            }
            var bytes = await Task.Run(() => _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(document)), cancellationToken).ConfigureAwait(false);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a sibling .tmp file and then moving it over the target replaces the file
            // in one step instead of rewriting it in place.
            var tempPath = _path + ".tmp";
            await using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                await output.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            File.Move(tempPath, _path, true);
            lock (_sync)
            {
                // Max keeps _savedVersion from moving backward.
                _savedVersion = Math.Max(_savedVersion, version);
            }
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private Note Store(Note note)
    {
        _notes[note.Id] = note;
        _version++;
        return note;
    }

    private void EnsureLoaded()
    {
        if (!IsLoaded)
        {
            throw new HistoryOperationException("notes.not_loaded");
        }
    }

    /// <summary>
    /// Cuts by UTF-16 code units: a 250000-char text keeps chars 0 to 199999.
    /// </summary>
    private static string Truncate(string text)
        => text.Length <= MaxNoteChars ? text : text[..MaxNoteChars];

    private sealed class NoteDocument
    {
        /// <summary>
        /// These names apply only to the outer object; Note properties keep their default names.
        /// </summary>
        [JsonPropertyName("schema_version")]
        public int SchemaVersion { get; init; }

        [JsonPropertyName("notes")]
        public IReadOnlyList<Note> Notes { get; init; } = [];
    }
}
