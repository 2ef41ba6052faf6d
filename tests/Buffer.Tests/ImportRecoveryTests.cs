/*
 * Drives import planning and committing, protected backups, recovery restore and roll-back, and
 * migration against a real temporary profile, with the services wired together the way the program
 * wires them. Each test builds a Kit through OpenAsync. Its ImportService gets a safety-backup
 * delegate that creates a protected backup and then has LibraryMaintenance trim older ones, so
 * replace imports and backup limits interact as they do in use. Archives come from exporting a
 * snapshot to a file and analyzing that file. Assertions read the store snapshot, the recovery
 * candidate list, files on disk and the events held by the shared RecordingSink.
 */
using System.Text.Json;
using Buffer.Core;
using Buffer.Storage;
using Buffer.Transfer;

namespace Buffer.Tests;

/// <summary>Import, backups, recovery and migration, joined as the program joins them.</summary>
public sealed class ImportRecoveryTests
{
    /// <summary>
    /// Holds the services of one profile. All of them share the same limits and RecordingSink, so
    /// events from any of them land in Events.
    /// </summary>
    private sealed class Kit
    {
        public required HistoryStore Store { get; init; }
        public required ProtectedRecoveryBackup Backups { get; init; }
        public required RecoveryService Recovery { get; init; }
        public required LibraryMaintenance Maintenance { get; init; }
        public required ImportService Import { get; init; }
        public required ArchiveService Archives { get; init; }
        public required RecordingSink Events { get; init; }
    }

    /// <summary>
    /// Passing limits lets a test shrink one value, such as MaxManagedBackups, while keeping the
    /// Data.Limits defaults for the rest.
    /// </summary>
    private static async Task<Kit> OpenAsync(TestProfile profile, ResourceLimits? limits = null)
    {
        limits ??= Data.Limits();
        var events = new RecordingSink();
        var store = await profile.OpenStoreAsync(limits, events);
        // profile.Cryptography is only set by OpenStoreAsync, so this line must follow the store
        // opening above or it would pass null.
        var backups = new ProtectedRecoveryBackup(profile.Cryptography!, limits, profile.Root, Data.ValidateImage);
        var recovery = new RecoveryService(profile.Root, profile.Protector, limits, events, Data.ValidateImage);
        var maintenance = new LibraryMaintenance(profile.Root, limits, events);
        // The safety backup the program hands to imports: create, then trim the older ones.
        async Task<RecoveryBackupInfo> SafetyBackup(HistorySnapshot snapshot, CancellationToken token)
        {
            var backup = await backups.CreateAsync(snapshot, token);
            // The new backup's path is handed to the trim. With MaxManagedBackups = 1, the older
            // backup is the one removed, as the replace-import test checks.
            await maintenance.TrimBackupsAsync(recovery, backup.Path, token);
            return backup;
        }
        return new Kit
        {
            Store = store, Backups = backups, Recovery = recovery, Maintenance = maintenance, Events = events,
            Import = new ImportService(store, SafetyBackup, events), Archives = new ArchiveService(limits, events, validateImage: Data.ValidateImage)
        };
    }

    /// <summary>
    /// Sends items through a real .cliphist file with a unique name in the profile root, so plans
    /// are built from an archive analysis, as a user import would be. The exported snapshot has
    /// version 1.
    /// </summary>
    private static async Task<ArchiveAnalysis> ArchiveOf(Kit kit, string root, params HistoryItem[] items)
    {
        var path = Path.Combine(root, Guid.NewGuid().ToString("N") + ".cliphist");
        await kit.Archives.ExportAsync(new HistorySnapshot(1, items), path);
        return await kit.Archives.AnalyzeAsync(path);
    }

    [Fact]
    public async Task Plan_CountsDuplicatesAndConflicts_AndMergeKeepsTheHistory()
    {
        using var profile = new TestProfile();
        var kit = await OpenAsync(profile);
        // The local item is renamed, and the archive carries the same text under another title.
        // That is the one duplicate the plan must count.
        var local = await kit.Store.CaptureAsync(ClipboardPayload.FromText("same"));
        await kit.Store.RenameAsync(local.Id, "Local title");
        // The archive reuses this item's Id with different content and IsSaved, which makes an Id
        // conflict with the local item.
        var other = await kit.Store.CaptureAsync(ClipboardPayload.FromText("local only"));
        var analysis = await ArchiveOf(kit, profile.Root,
            new HistoryItem { Content = ClipboardPayload.FromText("same"), Title = "Other title" },
            new HistoryItem { Id = other.Id, Content = ClipboardPayload.FromText("changed elsewhere"), IsSaved = true },
            new HistoryItem { Content = ClipboardPayload.FromText("new") });

        var plan = kit.Import.BuildPlan(analysis);
        var result = await kit.Import.CommitAsync(plan, replace: false, saveAll: false);

        // Three incoming items, one duplicate and two conflicts are expected from this archive.
        Assert.Equal((3, 1, 2), (plan.Summary.ItemCount, plan.Summary.DuplicateCount, plan.Summary.ConflictCount));
        // A merge (replace: false) makes no safety backup, so no backup and no recovery candidate
        // exist afterwards.
        Assert.Null(result.Backup);
        // 4 = two local items plus three incoming minus the one duplicate, so the merge keeps both
        // sides of the Id conflict.
        Assert.Equal(4, result.ItemCount);
        // The duplicate keeps the local title, not the archive's "Other title".
        Assert.Equal("Local title", kit.Store.Snapshot.Items.Single(x => x.Id == local.Id).Title);
        Assert.Empty(await kit.Recovery.ListCandidatesAsync());
    }

    [Fact]
    public async Task ReplaceImport_FirstMakesTheSafetyBackup_AndTrimsOlderOnes()
    {
        using var profile = new TestProfile();
        // Only one managed backup may exist, so the safety backup of the second import forces the
        // first backup out.
        var kit = await OpenAsync(profile, Data.Limits() with { MaxManagedBackups = 1 });
        await kit.Store.CaptureAsync(ClipboardPayload.FromText("before"), autoSave: true);

        // replace: true drops "before" even though it was saved, and saveAll: true marks the
        // incoming items saved.
        var first = await kit.Import.CommitAsync(kit.Import.BuildPlan(await ArchiveOf(kit, profile.Root, new HistoryItem { Content = ClipboardPayload.FromText("one") })), replace: true, saveAll: true);
        var second = await kit.Import.CommitAsync(kit.Import.BuildPlan(await ArchiveOf(kit, profile.Root, new HistoryItem { Content = ClipboardPayload.FromText("two") })), replace: true, saveAll: true);

        Assert.Equal(["two"], kit.Store.Snapshot.Items.Select(x => x.Content.Text));
        Assert.True(kit.Store.Snapshot.Items[0].IsSaved);
        Assert.False(File.Exists(first.Backup.Path));
        var candidate = Assert.Single(await kit.Recovery.ListCandidatesAsync());
        // The surviving backup was taken just before the second import, so it holds the one item
        // "one" left by the first import.
        Assert.Equal((second.Backup.Path, 1, true), (candidate.Path, candidate.ItemCount, candidate.IsValid));
        // The trim is reported as a limit.applied event with action_kind "remove_backup".
        Assert.Contains(kit.Events.Events, x => x.Name == "limit.applied" && (string?)x.Fields!["action_kind"] == "remove_backup");
    }

    [Fact]
    public async Task Plan_MadeBeforeAHistoryChange_IsRefused()
    {
        using var profile = new TestProfile();
        var kit = await OpenAsync(profile);
        var plan = kit.Import.BuildPlan(await ArchiveOf(kit, profile.Root, new HistoryItem { Content = ClipboardPayload.FromText("incoming") }));
        // This capture changes the library after the plan was built, so committing that plan must
        // be refused.
        await kit.Store.CaptureAsync(ClipboardPayload.FromText("meanwhile"));

        var error = await Assert.ThrowsAsync<HistoryOperationException>(() => kit.Import.CommitAsync(plan, replace: true, saveAll: false));

        Assert.Equal("import.version_changed", error.Code);
        // The refusal leaves the library as it was and creates no safety backup, so the candidate
        // list stays empty.
        Assert.Equal(["meanwhile"], kit.Store.Snapshot.Items.Select(x => x.Content.Text));
        Assert.Empty(await kit.Recovery.ListCandidatesAsync());
        // Exactly one import.result event is recorded, with outcome "rejected" and the same reason
        // code as the exception.
        Assert.Equal(("rejected", "import.version_changed"), kit.Events.Events.Where(x => x.Name == "import.result").Select(x => (x.Outcome, x.Reason)).Single());
    }

    [Fact]
    public async Task Restore_FromAProtectedBackup_BringsTheSavedItemsBack()
    {
        using var profile = new TestProfile();
        var kit = await OpenAsync(profile);
        await kit.Store.CaptureAsync(ClipboardPayload.FromText("saved then"), autoSave: true);
        // The image item is saved too; its text is empty, which the ordered text check below
        // relies on.
        await kit.Store.CaptureAsync(Data.Image(), autoSave: true);
        await kit.Store.CaptureAsync(ClipboardPayload.FromText("unsaved then"));
        // The backup is taken directly, without an import, while the library holds three items,
        // two of them saved.
        var backup = await kit.Backups.CreateAsync(kit.Store.Snapshot);
        // The library is emptied and gets a new saved item, so the restore must replace it, not
        // merge with it.
        await kit.Store.DeleteAllAsync();
        await kit.Store.CaptureAsync(ClipboardPayload.FromText("saved later"), autoSave: true);

        var candidate = Assert.Single(await kit.Recovery.ListCandidatesAsync());
        // RestoreAsync returns all three backed-up items, but the reopened store below shows only
        // the two saved ones.
        var restored = await kit.Recovery.RestoreAsync(candidate);
        var reopened = await profile.OpenStoreAsync();

        Assert.Equal((backup.Path, 3, 2), (candidate.Path, candidate.ItemCount, candidate.SavedCount));
        Assert.Equal(3, restored.Items.Count);
        // Ordering puts the image's "" before "saved then". "saved later" and the unsaved item are
        // both gone.
        Assert.Equal(["", "saved then"], reopened.Snapshot.Items.Select(x => x.Content.Text).Order());
        // A finished restore removes its journal and keeps exactly one original-* folder holding
        // the replaced files.
        Assert.False(File.Exists(Path.Combine(profile.Root, RecoveryService.JournalFileName)));
        Assert.Single(Directory.GetDirectories(Path.Combine(profile.Root, "Recovery"), "original-*"));
    }

    [Fact]
    public async Task PendingRecovery_LeftHalfDone_IsRolledBackToTheOriginals()
    {
        using var profile = new TestProfile();
        var kit = await OpenAsync(profile);
        await kit.Store.CaptureAsync(ClipboardPayload.FromText("original library"), autoSave: true);
        // The state a crash leaves between the journal write and its removal: originals copied
        // aside, the live files already replaced.
        var suffix = Guid.NewGuid().ToString("N");
        var original = Path.Combine(profile.Root, "Recovery", "original-" + suffix);
        Directory.CreateDirectory(original);
        // These three file names are what the journal lists as the originals to put back.
        string[] names = ["library.sqlite3", "key.dpapi", "library.initialized"];
        foreach (var name in names) File.Copy(Path.Combine(profile.Root, name), Path.Combine(original, name));
        // The journal is protected with the same protector the service unprotects with, and it
        // names the stage folder, the original folder and the copied files.
        File.WriteAllBytes(Path.Combine(profile.Root, RecoveryService.JournalFileName), profile.Protector.Protect(JsonSerializer.SerializeToUtf8Bytes(new { StageName = "staging-" + suffix, OriginalName = "original-" + suffix, OriginalFiles = names })));
        // The live database is overwritten with garbage and a stray -wal file is added. Only a
        // roll-back to the copies yields a readable library.
        File.WriteAllText(Path.Combine(profile.Root, "library.sqlite3"), "half written");
        File.WriteAllText(Path.Combine(profile.Root, "library.sqlite3-wal"), "stray");

        // With originals recorded in the journal, completing the pending recovery is expected to
        // restore those originals, delete the stray -wal file and remove the journal.
        await kit.Recovery.CompletePendingRecoveryAsync();

        Assert.False(File.Exists(Path.Combine(profile.Root, RecoveryService.JournalFileName)));
        Assert.False(File.Exists(Path.Combine(profile.Root, "library.sqlite3-wal")));
        Assert.Equal(["original library"], (await profile.OpenStoreAsync()).Snapshot.Items.Select(x => x.Content.Text));
    }

    [Fact]
    public async Task Migration_BacksUpBeforeAndAfter_AndReturnsWhatTheBackupHolds()
    {
        using var profile = new TestProfile();
        var kit = await OpenAsync(profile);
        await kit.Store.CaptureAsync(ClipboardPayload.FromText("to migrate"), autoSave: true);
        var migration = new MigrationService(kit.Recovery, Data.Limits(), kit.Events);
        // Creates a protected backup and returns its recovery candidate, found in the candidate
        // list by path.
        async Task<RecoveryCandidate> Backup(HistorySnapshot snapshot, CancellationToken token)
        {
            var created = await kit.Backups.CreateAsync(snapshot, token);
            return (await kit.Recovery.ListCandidatesAsync(token)).Single(x => x.Path == created.Path);
        }

        // Version arguments 1 and 1 with a transform that retitles every item. The migration is
        // given Backup so it can back up around the change.
        var result = await migration.MigrateWithBackupAsync(kit.Store.Snapshot, 1, 1,
            (snapshot, _) => Task.FromResult(snapshot with { Items = [.. snapshot.Items.Select(x => x with { Title = "migrated" })] }), Backup);

        Assert.Equal(["migrated"], result.Items.Select(x => x.Title));
        // Two candidates exist afterwards: the backups made before and after the migration.
        Assert.Equal(2, (await kit.Recovery.ListCandidatesAsync()).Count);
        // The migrated titles are persisted, not only returned, as reopening the store shows.
        Assert.Equal(["migrated"], (await profile.OpenStoreAsync()).Snapshot.Items.Select(x => x.Title));
        // Swapping the version arguments to 2 and 1 is refused with an InvalidDataException whose
        // message is the reason code.
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => migration.MigrateWithBackupAsync(kit.Store.Snapshot, 2, 1, (s, _) => Task.FromResult(s), Backup));
        Assert.Equal("storage.version_unsupported", refused.Message);
    }
}
