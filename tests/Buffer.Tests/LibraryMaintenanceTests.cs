/*
 * Checks that purging local data removes only files the library recognises as its own. The test
 * creates the library, a log file, settings, notes, backup and recovery folders, then near-miss
 * names that must survive. The purge plan is built first and its owned-file list is compared with
 * what the purge actually deletes.
 */
using Buffer.Core;
using Buffer.Core.Diagnostics;
using Buffer.Storage;

namespace Buffer.Tests;

public sealed class LibraryMaintenanceTests
{
    [Fact]
    public async Task Purge_DeletesOwnedFilesOnly()
    {
        using var profile = new TestProfile();
        var store = await profile.OpenStoreAsync();
        await store.CaptureAsync(ClipboardPayload.FromText("x"), autoSave: true);
        // Writing one event through EventLog creates Logs/app.jsonl, which the expected library
        // file list includes.
        new EventLog(profile.Root, 1000).Emit("operation.failed", "error");
        string Touch(params string[] parts)
        {
            var path = Path.Combine([profile.Root, .. parts]);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "x");
            return path;
        }
        var owned = new[]
        {
            Touch("ui-settings.json"), Touch("notes.dpapi"), Touch("Logs", "app.jsonl.1"),
            Touch("Backups", "recovery-1", "snapshot.backup"), Touch("Backups", ".pending-2", "key.dpapi"),
            Touch("Recovery", "original-" + Guid.NewGuid().ToString("N"), "library.sqlite3")
        };
        // Near misses: a user export, an unknown log, a backup folder not named like recovery-* or
        // .pending-*, and an original- folder whose suffix is not a full Guid.
        var foreign = new[]
        {
            Touch("my-export.cliphist"), Touch("Logs", "other.log"), Touch("Backups", "mine", "snapshot.backup"),
            Touch("Recovery", "original-short", "library.sqlite3")
        };
        var maintenance = new LibraryMaintenance(profile.Root, Data.Limits());

        // The same export path is given twice, differing only in case. KnownExports must hold it
        // once, and it must stay out of OwnedFiles.
        var plan = maintenance.PlanPurge([foreign[0], foreign[0].ToUpperInvariant()]);
        var result = await maintenance.PurgeLocalDataAsync();

        string[] library = [.. new[] { "library.sqlite3", "key.dpapi", "library.initialized", Path.Combine("Logs", "app.jsonl") }.Select(x => Path.Combine(profile.Root, x))];
        // The planned files must fall within the owned files plus the library's own files; a
        // subset check is used, so not all of them need to be listed.
        Assert.Subset(plan.OwnedFiles.ToHashSet(), owned.Concat(library).ToHashSet());
        Assert.Empty(plan.OwnedFiles.Intersect(foreign));
        Assert.Single(plan.KnownExports);
        Assert.True(result.Success);
        // DeletedFiles must equal the planned count, so nothing beyond the plan is removed.
        Assert.Equal(plan.OwnedFiles.Count, result.DeletedFiles);
        Assert.All(plan.OwnedFiles, file => Assert.False(File.Exists(file)));
        Assert.All(foreign, file => Assert.True(File.Exists(file)));
        // The emptied recovery-1 backup folder is removed as well, not just its file.
        Assert.False(Directory.Exists(Path.Combine(profile.Root, "Backups", "recovery-1")));
    }
}
