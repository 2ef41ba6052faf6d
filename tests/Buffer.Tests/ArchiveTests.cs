/*
 * Exercises ArchiveService on .cliphist zip archives from export to analysis: a round trip of
 * varied items, refusal of images when no image validator is given, the rejection code for each
 * kind of tampering, replacement of an existing target with a journal entry, a journal whose
 * completion fails, and a fallback sibling name when replacing is unsupported. Items supplies the
 * shared cards and Service builds the service with an optional event sink, journal and file
 * operations. Rewrite produces each tampered archive by copying an exported one entry by entry.
 * Each test works inside its own TestProfile root, which its using statement disposes.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Buffer.Core;
using Buffer.Transfer;

namespace Buffer.Tests;

public sealed class ArchiveTests
{
    /// <summary>
    /// The four cards cover titled text with a source executable, flags and counters; an image; a
    /// file list; and a payload with both text and HTML representations. Only the first sets
    /// LastUsedAt, so the round trip checks both a null and a set value.
    /// </summary>
    private static HistoryItem[] Items() =>
    [
        new() { Title = "Заметка", Content = ClipboardPayload.FromText("первая строка\nsecond", "Notepad") with { SourceExecutable = @"C:\Windows\notepad.exe" }, IsSaved = true, IsPinned = true, CopyCount = 3, UseCount = 2, LastUsedAt = DateTimeOffset.UtcNow },
        new() { Content = Data.Image(4, 3) },
        new() { Content = Data.Files(@"C:\docs\a.txt", @"D:\b.png"), IsSaved = true },
        new() { Content = new ClipboardPayload { Representations = [new(PayloadFormats.Text, "rich"u8.ToArray()), new(PayloadFormats.Html, "<b>rich</b>"u8.ToArray())] } }
    ];

    /// <summary>
    /// Data.ValidateImage is passed in here, which is what lets analysis accept the image card; the
    /// test that expects images to be refused builds its service without it.
    /// </summary>
    private static ArchiveService Service(RecordingSink? events = null, ProtectedExportJournal? journal = null, IAtomicFileOperations? files = null) =>
        new(Data.Limits(), events, validateImage: Data.ValidateImage, journal: journal, fileOperations: files);

    [Fact]
    public async Task Export_AnalysesBackToTheSameItems()
    {
        using var profile = new TestProfile();
        var events = new RecordingSink();
        var service = Service(events);
        var items = Items();
        var path = Path.Combine(profile.Root, "all.cliphist");

        // The scope kind "all" given here is checked later in the last archive.result event the
        // sink recorded.
        var result = await service.ExportAsync(new HistorySnapshot(5, items), path, scopeKind: "all");
        var analysis = await service.AnalyzeAsync(path);

        Assert.Equal((path, items.Length), (result.Path, result.ItemCount));
        // One asset is expected per representation, summed over all cards, so a card with text and
        // HTML counts twice.
        Assert.Equal(items.Sum(x => x.Content.Representations.Count), result.AssetCount);
        // Describe folds every metadata field into one string, so this single comparison checks
        // both item order and all metadata; content bytes are compared separately on the next line
        // with ContentEquals.
        Assert.Equal(items.Select(Describe), analysis.Items.Select(Describe));
        Assert.All(items.Zip(analysis.Items), pair => Assert.True(pair.First.Content.ContentEquals(pair.Second.Content)));
        Assert.Equal("all", events.Events.Last(x => x.Name == "archive.result").Fields!["scope_kind"]);
        // The lambda body discards the task, so Assert.Throws passes only if ExportAsync throws
        // synchronously, before returning a task, when given the scope kind "query".
        Assert.Throws<ArgumentOutOfRangeException>(() => { _ = service.ExportAsync(new HistorySnapshot(1, items), "x.cliphist", scopeKind: "query"); });
    }

    /// <summary>
    /// Times are rendered as UtcTicks, so two equal instants match even if their offsets differ; a
    /// null LastUsedAt renders as an empty segment on both sides.
    /// </summary>
    private static string Describe(HistoryItem x) =>
        $"{x.Id}|{x.Title}|{x.Content.Source}|{x.Content.SourceExecutable}|{x.CreatedAt.UtcTicks}|{x.LastCopiedAt.UtcTicks}|{x.LastUsedAt?.UtcTicks}|{x.CopyCount}|{x.UseCount}|{x.IsSaved}|{x.IsPinned}|{x.PinOrder}|{x.ContentVersion}";

    [Fact]
    public async Task Analyse_WithoutAnImageValidator_RefusesImages()
    {
        using var profile = new TestProfile();
        var path = Path.Combine(profile.Root, "images.cliphist");
        // The archive is written by a service that can validate images; only the analysis below
        // uses one that cannot.
        await Service().ExportAsync(new HistorySnapshot(1, Items()), path);

        var error = await Assert.ThrowsAsync<TransferException>(() => new ArchiveService(Data.Limits()).AnalyzeAsync(path));

        Assert.Equal("archive.image_validation_required", error.Code);
    }

    /// <summary>
    /// Each case pairs a tampering that Rewrite applies with the rejection code analysis must
    /// report; "not-zip" skips Rewrite.
    /// </summary>
    [Theory]
    [InlineData("changed-asset", "archive.checksum_mismatch")]
    [InlineData("renamed-asset", "archive.invalid")]
    [InlineData("extra-entry", "archive.path_invalid")]
    [InlineData("escaping-entry", "archive.path_invalid")]
    [InlineData("manifest-version", "archive.version_unsupported")]
    [InlineData("manifest-field", "archive.invalid")]
    [InlineData("manifest-length", "archive.invalid")]
    [InlineData("not-zip", "archive.invalid")]
    public async Task TamperedArchive_IsRefusedWithItsCode(string tampering, string code)
    {
        using var profile = new TestProfile();
        var original = Path.Combine(profile.Root, "original.cliphist");
        await Service().ExportAsync(new HistorySnapshot(1, Items()), original);
        var tampered = Path.Combine(profile.Root, "tampered.cliphist");
        // A file of 100 zero bytes is not a zip archive at all.
        if (tampering == "not-zip") File.WriteAllBytes(tampered, new byte[100]);
        else Rewrite(original, tampered, tampering);
        // A fresh sink is used only for the analysis, so the rejection is the only event it can
        // hold.
        var events = new RecordingSink();

        var error = await Assert.ThrowsAsync<TransferException>(() => Service(events).AnalyzeAsync(tampered));

        Assert.Equal(code, error.Code);
        // Single also asserts that exactly one event was recorded, with outcome "rejected" and the
        // same code as its reason.
        Assert.Equal(("rejected", code), (events.Events.Single().Outcome, events.Events.Single().Reason));
    }

    /// <summary>
    /// Copies every entry of the source archive into a new zip in the same order, changing only
    /// what the tampering names, then appends any extra entry after the copied ones.
    /// </summary>
    private static void Rewrite(string source, string target, string tampering)
    {
        using var input = ZipFile.OpenRead(source);
        using var output = ZipFile.Open(target, ZipArchiveMode.Create);
        // The first entry under "assets/" is the target for both asset tamperings; First throws if
        // the export produced no asset, which would fail the test before analysis.
        var firstAsset = input.Entries.First(x => x.FullName.StartsWith("assets/")).FullName;
        foreach (var entry in input.Entries)
        {
            using var stream = entry.Open();
            // Each entry is read fully into memory so its bytes can be altered before being
            // written out.
            var data = new MemoryStream();
            stream.CopyTo(data);
            var bytes = data.ToArray();
            var name = entry.FullName;
            // Flipping the lowest bit of the first byte keeps the asset's length but changes its
            // content, which the expected checksum_mismatch code reports.
            if (name == firstAsset && tampering == "changed-asset") bytes[0] ^= 1;
            // The renamed asset keeps its bytes, but the name listed in the manifest no longer
            // exists in the archive.
            if (name == firstAsset && tampering == "renamed-asset") name = "assets/renamed.bin";
            if (name == "manifest.json" && tampering.StartsWith("manifest-"))
            {
                var manifest = JsonNode.Parse(bytes)!;
                if (tampering == "manifest-version") manifest["version"] = 2;
                if (tampering == "manifest-field") manifest["cards"]![0]!["content"] = "smuggled";
                // A byteLength of 1 contradicts the real size of the first card's first
                // representation, while the asset bytes stay intact.
                if (tampering == "manifest-length") manifest["cards"]![0]!["representations"]![0]!["byteLength"] = 1;
                // The edited manifest is serialised again and replaces the original manifest bytes
                // under the same entry name.
                bytes = System.Text.Encoding.UTF8.GetBytes(manifest.ToJsonString());
            }
            using (var write = output.CreateEntry(name).Open()) write.Write(bytes);
        }
        // The extra entry's name differs from manifest.json only in letter case and is expected to
        // be refused as an invalid path.
        if (tampering == "extra-entry") using (var write = output.CreateEntry("MANIFEST.json").Open()) write.Write("{}"u8);
        // This entry's name uses parent-directory segments to step out of the assets folder.
        if (tampering == "escaping-entry") using (var write = output.CreateEntry("assets/../../evil.bin").Open()) write.Write("x"u8);
    }

    [Fact]
    public async Task AtomicExport_ReplacesAnExistingTarget_AndTheJournalListsIt()
    {
        using var profile = new TestProfile();
        var journal = new ProtectedExportJournal(profile.Root, profile.Protector, Data.Limits());
        var service = Service(journal: journal);
        var path = Path.Combine(profile.Root, "exports", "history.cliphist");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The existing target is plain text, not an archive, and must still be replaced.
        File.WriteAllText(path, "older file");

        await service.ExportAsync(new HistorySnapshot(1, Items()[..1]), path);
        // The second export writes all four cards to the same path; the count check below proves
        // the newer archive replaced the first.
        var second = await service.ExportAsync(new HistorySnapshot(2, Items()), path);

        // A successful in-place replace reports no fallback name and no warning code.
        Assert.Equal((path, false, null), (second.Path, second.UsedFallbackName, second.WarningCode));
        Assert.Equal(4, (await service.AnalyzeAsync(path)).Items.Count);
        // Two exports to one path leave a single journal entry.
        Assert.Equal([path], journal.ReadKnownExports());
        Assert.True(journal.IsIndexComplete);
        // Only the target remains in its folder, so no temporary file survives either export.
        Assert.Equal([path], Directory.GetFiles(Path.GetDirectoryName(path)!));
        // The journal file is searched for the literal name "history.cliphist"; finding none shows
        // the journal does not hold that name as readable text.
        Assert.Empty(SensitiveFiles(profile.Root));
    }

    [Fact]
    public async Task Journal_WhoseCompletionFailed_StaysIncompleteAfterALaterRead()
    {
        using var profile = new TestProfile();
        // TestHooks lets the test pause the export at the named point and resume it later.
        using var hooks = new Buffer.Core.Diagnostics.TestHooks();
        var journal = new ProtectedExportJournal(profile.Root, profile.Protector, Data.Limits());
        var service = new ArchiveService(Data.Limits(), hooks: hooks, validateImage: Data.ValidateImage, journal: journal);
        var first = Path.Combine(profile.Root, "first.cliphist");
        await service.ExportAsync(new HistorySnapshot(1, Items()[..1]), first);
        // The journal bytes as they stood after the first export, before the second adds its
        // pending entry.
        var earlier = File.ReadAllBytes(journal.JournalPath);

        // While the second export waits to be placed, the journal goes back to a copy without its
        // pending entry, so completing that export fails.
        hooks.Hold("export.before_replace");
        // Not awaited, so the export runs on until it parks at the held hook.
        var second = service.ExportAsync(new HistorySnapshot(1, Items()[..1]), Path.Combine(profile.Root, "second.cliphist"));
        // Waiting until the export has actually entered the hook makes sure the journal is
        // overwritten while the export is paused, not before or after it.
        await hooks.WaitUntilEnteredAsync("export.before_replace");
        File.WriteAllBytes(journal.JournalPath, earlier);
        hooks.Release("export.before_replace");

        // The export still completes and reports the journal failure as a warning code instead of
        // throwing.
        Assert.Equal("journal.write_failed", (await second).WarningCode);
        Assert.Equal([first], journal.ReadKnownExports());
        // ReadKnownExports ran on the line above, and the index is still reported incomplete after
        // it.
        Assert.False(journal.IsIndexComplete);
    }

    /// <summary>
    /// Findings are mapped to file names so a failed Assert.Empty shows which file leaked.
    /// </summary>
    private static IEnumerable<string> SensitiveFiles(string root) =>
        Buffer.Core.Diagnostics.SensitiveDataAudit.FindLeaks([Path.Combine(root, ProtectedExportJournal.FileName)], ["history.cliphist"]).Select(x => x.FileName);

    [Fact]
    public async Task AtomicExport_WhereReplaceIsUnsupported_WritesASiblingAndKeepsTheTarget()
    {
        using var profile = new TestProfile();
        var path = Path.Combine(profile.Root, "history.cliphist");
        File.WriteAllText(path, "keep me");

        // NoReplace makes every Replace call throw, so the service has to fall back to writing a
        // new file beside the target.
        var result = await Service(files: new NoReplace()).ExportAsync(new HistorySnapshot(1, Items()), path);

        Assert.Equal("keep me", File.ReadAllText(path));
        // The fallback path is the target's base name, then ".new-" and 32 lowercase hex digits,
        // then the original extension.
        Assert.Matches(@"history\.new-[0-9a-f]{32}\.cliphist$", result.Path);
        Assert.Equal((true, "archive.atomic_unsupported"), (result.UsedFallbackName, result.WarningCode));
        // The folder holds just the untouched target and the one fallback file.
        Assert.Equal(2, Directory.GetFiles(profile.Root).Length);
    }

    /// <summary>
    /// Replace always throws PlatformNotSupportedException; MoveNew passes overwrite false, so
    /// File.Move throws if the destination already exists.
    /// </summary>
    private sealed class NoReplace : IAtomicFileOperations
    {
        public void Replace(string temporary, string target) => throw new PlatformNotSupportedException();
        public void MoveNew(string temporary, string target) => File.Move(temporary, target, false);
    }
}
