/*
 * Tests the history store opened through TestProfile.OpenStoreAsync: merging repeated captures,
 * removal of unsaved items by count and age limits, refusal when a quota cannot be met,
 * content-policy rejection of malformed payloads, the rules tying pins to saved items, pin
 * reordering, rename with delete and undo, clearing, merge import against a version, and what
 * survives a reopen of the encrypted library. Each test opens a fresh store in its own profile,
 * and most also check the store's snapshot after each step.
 */
using Buffer.Core;

namespace Buffer.Tests;

public sealed class HistoryStoreTests
{
    [Fact]
    public async Task Capture_AddsNewContentAndCountsRepeatedCopies()
    {
        using var profile = new TestProfile();
        var events = new RecordingSink();
        var store = await profile.OpenStoreAsync(events: events);
        var snapshots = new List<HistorySnapshot>();
        // Every snapshot raised through Changed is kept so the version sequence can be checked.
        store.Changed += snapshots.Add;

        var first = await store.CaptureAsync(ClipboardPayload.FromText("alpha", "Notepad"));
        // The same text copied from a different source is treated as a repeat of the first
        // capture.
        var again = await store.CaptureAsync(ClipboardPayload.FromText("alpha", "Word"));
        await store.CaptureAsync(Data.Image());

        Assert.Equal(first.Id, again.Id);
        Assert.Equal(2, again.CopyCount);
        // The repeated capture replaces the recorded source with the latest one.
        Assert.Equal("Word", again.Content.Source);
        Assert.Equal(2, store.Snapshot.Items.Count);
        // Three captures raise three Changed snapshots with consecutive versions, including the
        // repeat that added no card.
        Assert.Equal([2L, 3L, 4L], snapshots.Select(x => x.Version));
        var committed = events.Events.Where(x => x.Name == "library.committed" && (string?)x.Fields!["mutation_kind"] == "capture").ToArray();
        Assert.Equal(3, committed.Length);
        // The repeat capture affected one existing card and persisted none, since that card is
        // unsaved.
        Assert.Equal(1, committed[1].Fields!["affected_count"]);
        Assert.Equal(0, committed[1].Fields!["persisted_count"]);
    }

    [Fact]
    public async Task Limits_AndAgeCleanup_RemoveUnsavedItemsOnly()
    {
        using var profile = new TestProfile();
        // A manual clock lets the test move time forward one minute per capture and then past the
        // age limit.
        var clock = new ManualClock(new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero));
        // At most three cards, and unsaved cards older than 30 days are removable.
        var store = await profile.OpenStoreAsync(Data.Limits(maxCards: 3, maxUnsavedAgeDays: 30), clock: clock);
        // The saved card is the oldest capture, yet limits never remove it.
        var saved = await store.CaptureAsync(ClipboardPayload.FromText("keep"), autoSave: true);
        clock.Now = clock.Now.AddMinutes(1);
        var oldest = await store.CaptureAsync(ClipboardPayload.FromText("old"));
        clock.Now = clock.Now.AddMinutes(1);
        await store.CaptureAsync(ClipboardPayload.FromText("middle"));
        clock.Now = clock.Now.AddMinutes(1);
        await store.CaptureAsync(ClipboardPayload.FromText("new"));

        // The fourth capture exceeds three cards; the oldest unsaved card goes, not the older
        // saved one.
        Assert.DoesNotContain(store.Snapshot.Items, x => x.Id == oldest.Id);
        Assert.Equal(3, store.Snapshot.Items.Count);

        // After 31 days every unsaved card is past the 30-day limit, so cleanup leaves only the
        // saved card.
        clock.Now = clock.Now.AddDays(31);
        await store.CleanupAsync();
        Assert.Equal([saved.Id], store.Snapshot.Items.Select(x => x.Id));
    }

    [Fact]
    public async Task Capture_ThatCannotMeetTheQuota_IsRefusedAndChangesNothing()
    {
        using var profile = new TestProfile();
        var store = await profile.OpenStoreAsync(Data.Limits(maxCards: 1));
        // The single allowed card is saved, so there is no unsaved card the store could remove to
        // make room.
        await store.CaptureAsync(ClipboardPayload.FromText("saved"), autoSave: true);
        var version = store.Version;

        var error = await Assert.ThrowsAsync<HistoryOperationException>(() => store.CaptureAsync(ClipboardPayload.FromText("more")));

        Assert.Equal("history.protected_quota", error.Code);
        // The refused capture leaves the version unchanged, so nothing was committed.
        Assert.Equal(version, store.Version);
        Assert.Single(store.Snapshot.Items);
    }

    [Theory]
    [InlineData("signature", ContentPolicy.Codes.PngSignature)]
    [InlineData("crc", ContentPolicy.Codes.PngCrc)]
    [InlineData("size", ContentPolicy.Codes.PngDimensions)]
    [InlineData("truncated", ContentPolicy.Codes.PngStructure)]
    [InlineData("files-object", ContentPolicy.Codes.FilesInvalid)]
    [InlineData("files-blank", ContentPolicy.Codes.FilesInvalid)]
    [InlineData("utf8", ContentPolicy.Codes.Utf8Invalid)]
    [InlineData("duplicate", ContentPolicy.Codes.FormatDuplicate)]
    [InlineData("unsupported", ContentPolicy.Codes.FormatUnsupported)]
    [InlineData("empty", ContentPolicy.Codes.RepresentationsEmpty)]
    public async Task ContentPolicy_RefusesMalformedPayloads(string kind, string code)
    {
        // A valid 3 by 2 PNG; each case below damages it or builds another malformed payload.
        var png = Data.Png(3, 2);
        ClipboardFormatData Png(byte[] data, int width = 3, int height = 2) => new(PayloadFormats.Png, data, width, height);
        ClipboardFormatData Raw(string format, byte[] data) => new(format, data);
        // Works on a copy, so the shared png array stays intact for the other cases.
        byte[] Changed(int index) { var copy = png.ToArray(); copy[index] ^= 1; return copy; }
        ClipboardFormatData[] representations = kind switch
        {
            "signature" => [Png(Changed(1))],
            "crc" => [Png(Changed(20))],
            "size" => [Png(png, 4, 2)],
            "truncated" => [Png(png[..^12])],
            "files-object" => [Raw(PayloadFormats.Files, "{\"a\":1}"u8.ToArray())],
            "files-blank" => [Raw(PayloadFormats.Files, "[\"\"]"u8.ToArray())],
            "utf8" => [Raw(PayloadFormats.Text, [0x61, 0xC3, 0x28])],
            "duplicate" => [Raw(PayloadFormats.Text, "a"u8.ToArray()), Raw(PayloadFormats.Text, "b"u8.ToArray())],
            "unsupported" => [Raw("text/csv", "a"u8.ToArray())],
            _ => []
        };
        using var profile = new TestProfile();
        var store = await profile.OpenStoreAsync();

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => store.CaptureAsync(new ClipboardPayload { Representations = representations }));

        // The policy reports its code as the exception message.
        Assert.Equal(code, error.Message);
        Assert.Empty(store.Snapshot.Items);
    }

    [Fact]
    public async Task SaveAndPin_KeepPinnedItemsSaved()
    {
        using var profile = new TestProfile();
        var store = await profile.OpenStoreAsync();
        var item = await store.CaptureAsync(ClipboardPayload.FromText("card"));

        // Pinning an unsaved card also marks it saved.
        await store.PinAsync(item.Id, true);
        Assert.True(store.Snapshot.Items[0] is { IsPinned: true, IsSaved: true });
        // A pinned card cannot be unsaved without also being unpinned.
        var refused = await Assert.ThrowsAsync<HistoryOperationException>(() => store.SaveAsync(item.Id, false));
        Assert.Equal("history.pinned_must_be_saved", refused.Code);

        await store.PinAsync(item.Id, false);
        // Unpinning leaves the card saved.
        Assert.True(store.Snapshot.Items[0] is { IsPinned: false, IsSaved: true });

        await store.PinAsync(item.Id, true);
        // With unpinIfNeeded the store unpins the card first, so unsaving succeeds and clears both
        // flags.
        await store.SaveAsync(item.Id, false, unpinIfNeeded: true);
        Assert.True(store.Snapshot.Items[0] is { IsPinned: false, IsSaved: false });
        var missing = await Assert.ThrowsAsync<HistoryOperationException>(() => store.SaveAsync(Guid.NewGuid(), true));
        Assert.Equal("history.not_found", missing.Code);
    }

    [Fact]
    public async Task ReorderPinned_MovesTheCardToTheTopOfThePins()
    {
        using var profile = new TestProfile();
        var store = await profile.OpenStoreAsync();
        var a = await store.CaptureAsync(ClipboardPayload.FromText("a"));
        var b = await store.CaptureAsync(ClipboardPayload.FromText("b"));
        var c = await store.CaptureAsync(ClipboardPayload.FromText("c"));
        foreach (var item in new[] { a, b, c }) await store.PinAsync(item.Id, true);
        // Pinning in capture order a, b, c puts the last-pinned card first.
        Assert.Equal([c.Id, b.Id, a.Id], store.Snapshot.Items.Select(x => x.Id));

        await store.ReorderPinnedAsync(a.Id);

        // The reordered card moves to the top and the others keep their relative order.
        Assert.Equal([a.Id, c.Id, b.Id], store.Snapshot.Items.Select(x => x.Id));
        // Pin orders are renumbered from zero after the move.
        Assert.Equal([0L, 1L, 2L], store.Snapshot.Items.Select(x => x.PinOrder));
        await store.PinAsync(b.Id, false);
        // Only pinned cards can be reordered; b was unpinned on the line above.
        var error = await Assert.ThrowsAsync<HistoryOperationException>(() => store.ReorderPinnedAsync(b.Id));
        Assert.Equal("history.not_pinned", error.Code);
    }

    [Fact]
    public async Task RenameDeleteUndoAndClear_ChangeTheHistory()
    {
        using var profile = new TestProfile();
        var store = await profile.OpenStoreAsync();
        var kept = await store.CaptureAsync(ClipboardPayload.FromText("kept"), autoSave: true);
        var loose = await store.CaptureAsync(ClipboardPayload.FromText("loose"));

        await store.RenameAsync(kept.Id, "Named");
        // Deleting even a saved card removes it and makes an undo available.
        await store.DeleteAsync(kept.Id);
        Assert.True(store.CanUndo);
        Assert.Equal([loose.Id], store.Snapshot.Items.Select(x => x.Id));
        await store.UndoDeleteAsync();
        // One undo brings back the deleted card with its rename and leaves nothing more to undo.
        Assert.False(store.CanUndo);
        Assert.Equal("Named", store.Snapshot.Items.Single(x => x.Id == kept.Id).Title);

        // Clearing unsaved cards keeps the saved one; deleting everything then removes saved cards
        // too.
        await store.ClearUnsavedAsync();
        Assert.Equal([kept.Id], store.Snapshot.Items.Select(x => x.Id));
        await store.DeleteAllAsync();
        Assert.Empty(store.Snapshot.Items);
    }

    [Fact]
    public async Task MergeImport_JoinsDuplicatesAndRefusesAStaleVersion()
    {
        using var profile = new TestProfile();
        var store = await profile.OpenStoreAsync();
        var local = await store.CaptureAsync(ClipboardPayload.FromText("shared"));
        // The first incoming card matches local content; the second reuses the local card's id but
        // carries different content.
        HistoryItem[] incoming =
        [
            new() { Content = ClipboardPayload.FromText("shared"), Title = "From file", CopyCount = 5 },
            new() { Id = local.Id, Content = ClipboardPayload.FromText("other"), IsPinned = true, IsSaved = true }
        ];

        // The version passed in is the store's current one, so this merge is accepted.
        await store.ImportAsync(incoming, replace: false, store.Version);

        var items = store.Snapshot.Items;
        Assert.Equal(2, items.Count);
        var merged = items.Single(x => x.Content.Text == "shared");
        // The duplicate merges into the local card's id and takes the incoming title and copy
        // count.
        Assert.Equal((local.Id, "From file", 5L), (merged.Id, merged.Title, merged.CopyCount));
        var added = items.Single(x => x.Content.Text == "other");
        // Because its content differs, the card that reused the local id is added under a new id
        // instead.
        Assert.NotEqual(local.Id, added.Id);
        Assert.True(added.IsPinned);
        // Passing a version older than the current one refuses the import.
        var stale = await Assert.ThrowsAsync<HistoryOperationException>(() => store.ImportAsync(incoming, false, store.Version - 1));
        Assert.Equal("import.version_changed", stale.Code);
    }

    [Fact]
    public async Task Restart_BringsBackSavedItemsOnly_FromTheEncryptedLibrary()
    {
        using var profile = new TestProfile();
        var store = await profile.OpenStoreAsync();
        var saved = await store.CaptureAsync(ClipboardPayload.FromText("secret saved text"), autoSave: true);
        await store.CaptureAsync(ClipboardPayload.FromText("passing text"));

        // Opening a second store on the same profile reads back what was stored on disk.
        var reopened = await profile.OpenStoreAsync();

        // Only the saved card comes back; the unsaved one is not restored.
        Assert.Equal([saved.Id], reopened.Snapshot.Items.Select(x => x.Id));
        Assert.Equal("secret saved text", reopened.Snapshot.Items[0].Content.Text);
        var files = Directory.GetFiles(profile.Root);
        // No file in the profile holds the saved text as readable bytes, even though the reopened
        // store can read it.
        Assert.Empty(Buffer.Core.Diagnostics.SensitiveDataAudit.FindLeaks(files, ["secret saved text"]));
    }

    [Fact]
    public async Task Library_WithoutItsKey_IsRefused()
    {
        using var profile = new TestProfile();
        var store = await profile.OpenStoreAsync();
        await store.CaptureAsync(ClipboardPayload.FromText("x"), autoSave: true);
        // The store's cryptography is disposed before its key file is deleted.
        profile.Cryptography!.Dispose();
        File.Delete(Path.Combine(profile.Root, "key.dpapi"));

        // Building the library's cryptography again without key.dpapi fails with
        // protection.key_missing.
        var error = Assert.Throws<InvalidDataException>(() => new Buffer.Storage.LibraryCryptography(profile.Root, profile.Protector));

        Assert.Equal("protection.key_missing", error.Message);
        // The refusal leaves the library database file in place.
        Assert.True(File.Exists(Path.Combine(profile.Root, "library.sqlite3")));
    }
}
