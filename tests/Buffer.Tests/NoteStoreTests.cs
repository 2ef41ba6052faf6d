/*
 * Tests NoteStore, which keeps notes by Id in one protected file. Notes must be loaded before they
 * can be edited, blank text deletes a note, and saved notes reload unchanged. A second test fills
 * the store to MaxNotes to check that new notes are refused at the limit while existing ones can
 * still be edited.
 */
using Buffer.Core;
using Buffer.Core.Diagnostics;

namespace Buffer.Tests;

public sealed class NoteStoreTests
{
    [Fact]
    public async Task Notes_AreSavedProtectedAndLoadBack_AndBlankTextDeletes()
    {
        using var profile = new TestProfile();
        var store = new NoteStore(profile.Root, profile.Protector);
        await store.LoadAsync();
        var keep = Guid.NewGuid();
        var drop = Guid.NewGuid();
        store.Upsert(keep, "shopping list: milk");
        store.Upsert(drop, "temporary");
        // Whitespace-only text deletes the note, and Upsert returns null for it.
        Assert.Null(store.Upsert(drop, "   "));
        await store.SaveAsync();
        Assert.False(store.HasUnsavedChanges);

        var reloaded = new NoteStore(profile.Root, profile.Protector);
        await reloaded.LoadAsync();

        Assert.Equal([(keep, "shopping list: milk")], reloaded.Notes.Select(x => (x.Id, x.Text)));
        // The note text must not appear in plain form inside the saved file.
        Assert.Empty(SensitiveDataAudit.FindLeaks([store.FilePath], ["milk"]));
        // Upsert on a store whose LoadAsync has not run throws notes.not_loaded.
        var unloaded = Assert.Throws<HistoryOperationException>(() => new NoteStore(profile.Root, profile.Protector).Upsert(keep, "x"));
        Assert.Equal("notes.not_loaded", unloaded.Code);
    }

    [Fact]
    public async Task NoteLimit_RefusesNewNotesButKeepsEditsPossible()
    {
        using var profile = new TestProfile();
        var store = new NoteStore(profile.Root, profile.Protector);
        await store.LoadAsync();
        var first = Guid.NewGuid();
        store.Upsert(first, "0");
        // Together with first, this makes exactly MaxNotes notes.
        for (var i = 1; i < NoteStore.MaxNotes; i++) store.Upsert(Guid.NewGuid(), i.ToString());

        var error = Assert.Throws<HistoryOperationException>(() => store.Upsert(Guid.NewGuid(), "one more"));

        Assert.Equal("notes.limit_reached", error.Code);
        // At the limit, an existing Id can still be upserted, and the count stays at MaxNotes.
        Assert.Equal("edited", store.Upsert(first, "edited")!.Text);
        Assert.Equal(NoteStore.MaxNotes, store.Notes.Count);
    }
}
