/*
 * Decides whether a path belongs to a profile directory: either a fixed top-level file name,
 * matched case-insensitively, or anything beneath the Logs, Backups, Recovery or TestControl
 * folders. Both paths are made absolute first, so relative input and dot segments are resolved
 * before comparison.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.IO;

namespace Buffer.App.Services;

internal static class ProfileFiles
{
    private static readonly FrozenSet<string> ManagedNames = new[]
    {
        "library.sqlite3", "library.sqlite3-wal", "library.sqlite3-shm", "library.initialized",
        "key.dpapi", "ui-settings.json", "ui-settings.json.tmp", "notes.dpapi", "notes.dpapi.tmp", "resource-limits.json", "resource-limits.json.tmp",
        "export-journal.dpapi", "recovery-journal.dpapi", "activation.request", "profile.owner"
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    public static bool IsManagedTarget(string profileRoot, string path)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(profileRoot));
        var target = Path.GetFullPath(path);
        // Appending the separator keeps a sibling such as C:\P2\x from matching root C:\P, and
        // rejects the root itself.
        if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
        var segments = target[(root.Length + 1)..]
            .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        // Managed file names count only directly under the root; the listed folders match at any
        // depth below them.
        return segments.Length == 1 && ManagedNames.Contains(segments[0])
            || segments.Length > 0 && new[] { "Logs", "Backups", "Recovery", "TestControl" }.AsSpan().Contains(segments[0], StringComparer.OrdinalIgnoreCase);
    }
}
