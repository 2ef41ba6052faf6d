/*
 * Publishes an export by writing it to a temporary file beside the target, flushing it to disk,
 * running the caller's verification and only then moving it into place. An optional journal
 * records the temporary file from creation until the move, so the file can be traced if the
 * process stops midway. An existing target is swapped with File.Replace. When that is reported as
 * unsupported, the export lands in a separate ".new-" file and a warning code is returned. If
 * anything fails before the move, the finally block deletes the temporary file only when the
 * journal entry still matches it.
 */
using System.Security.Cryptography;
using Buffer.Core.Diagnostics;

namespace Buffer.Transfer;

/// <summary>The two file moves that publish a verified export.</summary>
public interface IAtomicFileOperations
{
    void Replace(string temporary, string target);
    void MoveNew(string temporary, string target);
}

/// <summary>
/// Default operations that call System.IO directly.
/// </summary>
public sealed class AtomicFileOperations : IAtomicFileOperations
{
    /// <summary>
    /// A null backup name means no copy of the old target is kept.
    /// </summary>
    public void Replace(string temporary, string target) => File.Replace(temporary, target, null);
    /// <summary>
    /// overwrite: false makes this throw rather than clobber a file that appeared at the
    /// destination.
    /// </summary>
    public void MoveNew(string temporary, string target) => File.Move(temporary, target, overwrite: false);
}

/// <summary>Writes to a protected temporary file and atomically replaces the target only after verification.</summary>
internal sealed class AtomicExport
{
    private readonly TestHooks? _hooks;
    private readonly ProtectedExportJournal? _journal;
    private readonly IAtomicFileOperations _files;
    public AtomicExport(TestHooks? hooks, ProtectedExportJournal? journal, IAtomicFileOperations? fileOperations)
    { _hooks = hooks; _journal = journal; _files = fileOperations ?? new AtomicFileOperations(); }

    /// <summary>
    /// Returns the path actually written, whether the side-file fallback was used, and a warning
    /// code that may be set even on success.
    /// </summary>
    internal async Task<(string Path, bool AtomicFallback, string? CleanupWarning)> WriteAsync(
        string path, Func<Stream, CancellationToken, Task> write, Func<string, CancellationToken, Task> verify, CancellationToken token)
    {
        string target = Path.GetFullPath(path);
        string directory = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(directory);
        var operation = Guid.NewGuid();
        // The name is unique per operation and sits in the target's directory, so publishing is a
        // move within one directory.
        string temporary = Path.Combine(directory, ".buffer-transfer-v1-" + operation.ToString("N") + ".tmp");
        ProtectedExportJournal.Entry? identity = null;
        bool registered = false, committed = false;
        string? warning = null;
        try
        {
            token.ThrowIfCancellationRequested();
            // CreateNew fails if the name already exists, and FileShare.Read stops others from
            // writing while the export is produced.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                // The identity is built only after this call has created the file, so cleanup
                // never touches a file it did not create; the creation ticks let OwnsFile
                // recognise it later.
                identity = new ProtectedExportJournal.Entry(operation, temporary, File.GetCreationTimeUtc(temporary).Ticks, null, null);
                if (_journal is not null) { await _journal.RegisterAsync(identity, token).ConfigureAwait(false); registered = true; }
                token.ThrowIfCancellationRequested();
                if (_hooks?.FailWrites ?? false) throw new IOException("export.injected_write_failure");
                await write(stream, token).ConfigureAwait(false);
                // The async flush empties the stream buffer, and Flush(true) then forces the data
                // to disk before verify reads the closed file.
                await stream.FlushAsync(token).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }
            await verify(temporary, token).ConfigureAwait(false);
            if (_hooks is not null) await _hooks.ReachAsync("export.before_replace", token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            bool fallback = false;
            if (File.Exists(target))
            {
                try { _files.Replace(temporary, target); }
                catch (Exception exception) when (IsUnsupported(exception))
                {
                    // For example, target "data.zip" becomes "data.new-<32 hex digits>.zip", and
                    // the original target is left untouched.
                    target = Path.Combine(directory, Path.GetFileNameWithoutExtension(target) + ".new-" + operation.ToString("N") + Path.GetExtension(target));
                    _files.MoveNew(temporary, target);
                    fallback = true;
                    warning = "archive.atomic_unsupported";
                }
            }
            else _files.MoveNew(temporary, target);
            // Once set, the finally block leaves the published file alone, and a journal failure
            // below only adds a warning.
            committed = true;
            if (registered && _journal is not null)
                try { await _journal.CompleteAsync(operation, target).ConfigureAwait(false); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException) { warning ??= "journal.write_failed"; }
            return (target, fallback, warning);
        }
        finally
        {
            if (!committed && identity is not null)
            {
                // A temporary file that is already gone counts as removed.
                bool removed = !File.Exists(temporary);
                // Delete failures are swallowed, so the journal entry stays registered.
                if (!removed && ProtectedExportJournal.OwnsFile(identity))
                    try { File.Delete(temporary); removed = true; }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
                if (removed && registered && _journal is not null)
                    try { await _journal.RemoveAsync(operation).ConfigureAwait(false); }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException) { }
            }
        }
    }
    /// <summary>
    /// Also treats an IOException as unsupported when the low 16 bits of its HResult are 1 or 50.
    /// </summary>
    private static bool IsUnsupported(Exception exception) =>
        exception is PlatformNotSupportedException or NotSupportedException ||
        (exception is IOException && (exception.HResult & 0xFFFF) is 1 or 50);
}

public sealed record ExportCleanupResult(int PendingCount, int DeletedCount, int SkippedCount, string? ErrorCode = null);
