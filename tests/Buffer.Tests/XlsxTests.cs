/*
 * Exports four history items to an .xlsx file and inspects the package. Long text is spread over
 * many text parts and sheets, control characters and literal escape-like text are encoded,
 * formulas are not emitted, and the PNG is embedded byte for byte. The recorded events must start
 * with xlsx.result and report the cell line-feed limit.
 */
using System.IO.Compression;
using Buffer.Core;
using Buffer.Transfer;
using Buffer.Transfer.Probe;

namespace Buffer.Tests;

public sealed class XlsxTests
{
    [Fact]
    public async Task Export_SplitsLongTextEncodesControlCharactersAndEmbedsImages()
    {
        using var profile = new TestProfile();
        var events = new RecordingSink();
        // Forty lines, each with a surrogate-pair emoji and a line feed.
        var longText = string.Concat(Enumerable.Range(0, 40).Select(i => $"line {i} 😀\n"));
        var png = Data.Png(5, 4);
        HistoryItem[] items =
        [
            new() { Title = "long", Content = ClipboardPayload.FromText(longText) },
            new() { Title = "control", Content = ClipboardPayload.FromText("bell\u0007 and _x0041_ literally") },
            new() { Title = "picture", Content = new ClipboardPayload { Representations = [new(PayloadFormats.Png, png, 5, 4)] } },
            new() { Content = Data.Files(@"C:\a.txt", @"C:\b.txt") }
        ];
        // Package limits are set small here. The asserts expect the long text to spread over more
        // than ten text parts and more than five sheets.
        var exporter = new XlsxExporter(Data.Limits(), events, validateImage: Data.ValidateImage, packageLimits: new XlsxProbeLimits(200, 4, 5));
        var path = Path.Combine(profile.Root, "history.xlsx");

        var result = await exporter.ExportAsync(new HistorySnapshot(1, items), path);

        // Only the picture counts as an asset. The file list is exported as an item without one.
        Assert.Equal((4, 1), (result.ItemCount, result.AssetCount));
        Assert.True(result.TextPartCount > 10);
        Assert.True(result.SheetCount > 5);
        using var zip = ZipFile.OpenRead(path);
        using (var media = zip.GetEntry("xl/media/image1.png")!.Open())
        {
            var embedded = new MemoryStream();
            media.CopyTo(embedded);
            Assert.Equal(png, embedded.ToArray());
        }
        var xml = string.Concat(zip.Entries.Where(x => x.FullName.StartsWith("xl/worksheets/sheet")).Select(x => new StreamReader(x.Open()).ReadToEnd()));
        // The bell character becomes _x0007_, and the literal _x0041_ has its underscore escaped
        // as _x005F_, so readers do not decode it into a character.
        Assert.Contains("bell_x0007_ and _x005F_x0041_ literally", xml);
        Assert.DoesNotContain("<f>", xml);
        Assert.Equal("xlsx.result", events.Events[0].Name);
        // Splitting the long text is reported as a limit.applied event named ExcelCellLineFeeds.
        Assert.Contains(events.Events, x => x.Name == "limit.applied" && (string?)x.Fields!["limit_name"] == "ExcelCellLineFeeds");
    }
}
