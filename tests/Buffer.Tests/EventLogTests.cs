/*
 * Tests EventLog and SensitiveDataAudit: that emitted events keep only allowlisted fields and
 * values while counting what was removed, that the log rotates to a ".1" file past its size cap,
 * that the anonymous report carries counts, settings and recent events without content, and that
 * known values are found in UTF-8, UTF-16 and JSON-escaped form. Lines parses each log line as its
 * own JSON document, and SensitiveDataAudit then confirms no sensitive string reached disk.
 */
using System.Text;
using System.Text.Json;
using Buffer.Core;
using Buffer.Core.Diagnostics;

namespace Buffer.Tests;

public sealed class EventLogTests
{
    /// <summary>
    /// Clone gives each element its own copy, independent of the document it was parsed from.
    /// </summary>
    private static JsonElement[] Lines(string path) =>
        [.. File.ReadAllLines(path).Select(line => JsonDocument.Parse(line).RootElement.Clone())];

    [Fact]
    public void Emit_WritesOnlyAllowlistedFieldsAndValues_AndCountsTheRest()
    {
        using var profile = new TestProfile();
        // The 100,000-byte cap is far above what these three events need, so no rotation happens
        // in this test.
        var log = new EventLog(profile.Root, 100_000);

        // This event does not appear among the written lines: the file ends up holding only the
        // two events that follow.
        log.Emit("capture.accepted", fields: new Dictionary<string, object?> { ["kind"] = "Text" });
        // Every part of this event carries something disallowed: a free-text reason, a value
        // outside the allowed set for "kind", a file path among the format kinds, and a "content"
        // field.
        log.Emit("capture.accepted", "error", "user typed secret", new Dictionary<string, object?>
        {
            ["kind"] = "my password",
            ["format_kinds"] = new[] { "text/plain", "C:\\Users\\anna\\secret.txt" },
            ["byte_count"] = 42L,
            ["item_id"] = Guid.Empty,
            ["content"] = "secret"
        });
        // Diagnostic mode is switched on only before the last event.
        log.Diagnostic = true;
        log.Emit("paste.result", "success", "paste.manual", new Dictionary<string, object?> { ["target_validation"] = "valid", ["input_attempted"] = false });

        var lines = Lines(log.Path);
        Assert.Equal(2, lines.Length);
        var failure = lines[0];
        Assert.Equal("capture.accepted", failure.GetProperty("event").GetString());
        Assert.Equal("diagnostics.redacted", failure.GetProperty("reason").GetString());
        var fields = failure.GetProperty("fields");
        // The refused "kind" and "content" fields are gone, while the remaining fields keep their
        // original order.
        Assert.Equal(["format_kinds", "byte_count", "item_id"], fields.EnumerateObject().Select(x => x.Name));
        // Only the path is removed from the array; the allowed format kind stays.
        Assert.Equal(["text/plain"], fields.GetProperty("format_kinds").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal("paste.manual", lines[1].GetProperty("reason").GetString());
        // Four removals are counted across the reason, fields and array values refused above.
        Assert.Equal(4, log.RedactedFields);
        Assert.Equal(2, log.WrittenEvents);
        Assert.Equal("diagnostics.redacted", log.LastFailureCode);
        Assert.Empty(SensitiveDataAudit.FindLeaks([log.Path], ["secret", "password", "anna", "user typed"]));
    }

    [Fact]
    public void Emit_RotatesPastTheSizeCap()
    {
        using var profile = new TestProfile();
        // A 600-byte cap in diagnostic mode; twenty events of this size overflow it more than
        // once.
        var log = new EventLog(profile.Root, 600, diagnostic: true);

        for (var i = 0; i < 20; i++)
            log.Emit("limit.applied", fields: new Dictionary<string, object?> { ["limit_name"] = "MaxCards", ["observed"] = i, ["configured"] = 5, ["action_kind"] = "remove_unsaved" });

        Assert.True(File.Exists(log.Path + ".1"));
        // Both the live file and its ".1" copy are non-empty and within the cap after rotation.
        Assert.InRange(new FileInfo(log.Path).Length, 1, 600);
        Assert.InRange(new FileInfo(log.Path + ".1").Length, 1, 600);
        // The highest "observed" value found is 19, so the newest of the twenty events survives in
        // one of the two files.
        Assert.Equal(19, Lines(log.Path).Concat(Lines(log.Path + ".1")).Max(x => x.GetProperty("fields").GetProperty("observed").GetInt32()));
        // WrittenEvents counts all twenty emits, even those whose lines were rotated away.
        Assert.Equal(20, log.WrittenEvents);
    }

    [Fact]
    public void AnonymousReport_HoldsCountsSettingsAndRecentEvents_WithoutContent()
    {
        using var profile = new TestProfile();
        var log = new EventLog(profile.Root, 100_000) { LibraryVersion = 9 };
        log.Emit("operation.failed", "error", "storage.commit_failed", new Dictionary<string, object?> { ["operation_kind"] = "storage", ["error_code"] = "IOException", ["recoverable"] = true });
        var target = Path.Combine(profile.Root, "out", "report.json");

        // Item and byte counts are passed in directly; the settings carry one excluded executable
        // name and the dark theme.
        log.CreateAnonymousReport(target, 3, 1234, new AppSettings { ExcludedExecutables = ["keepass.exe"], Theme = ThemeMode.Dark });

        using var report = JsonDocument.Parse(File.ReadAllBytes(target));
        var root = report.RootElement;
        Assert.Equal((9, 3, 1234), (root.GetProperty("LibraryVersion").GetInt32(), root.GetProperty("ItemCount").GetInt32(), root.GetProperty("ByteCount").GetInt32()));
        Assert.Equal("storage.commit_failed", root.GetProperty("LastFailureReasonCode").GetString());
        // The report shows the excluded executables only as a count of one, not by name.
        Assert.Equal(("Dark", 1), (root.GetProperty("Settings").GetProperty("Theme").GetString(), root.GetProperty("Settings").GetProperty("ExcludedExecutableCount").GetInt32()));
        Assert.Equal("operation.failed", root.GetProperty("Events")[0].GetProperty("event").GetString());
        // The executable's name does not appear anywhere in the report file.
        Assert.Empty(SensitiveDataAudit.FindLeaks([target], ["keepass"]));
    }

    [Fact]
    public void Audit_FindsAKnownValueAsUtf8Utf16AndJsonEscaped()
    {
        using var profile = new TestProfile();
        // The value mixes non-ASCII letters with double quotes, so its raw bytes differ across the
        // three encodings written below.
        const string value = "пароль \"42\"";
        string Write(string name, byte[] bytes) { var path = Path.Combine(profile.Root, name); File.WriteAllBytes(path, bytes); return path; }
        var files = new[]
        {
            Write("utf8.txt", [.. new byte[70_000], .. Encoding.UTF8.GetBytes(value)]),
            Write("utf16.txt", Encoding.Unicode.GetBytes("x" + value)),
            Write("json.txt", JsonSerializer.SerializeToUtf8Bytes(new { value })),
            Write("clean.txt", Encoding.UTF8.GetBytes("nothing here"))
        };

        // Three known values are searched for; the real value is at index 1.
        var findings = SensitiveDataAudit.FindLeaks(files, ["absent", value, ""]);

        // The clean file gives no finding; names are sorted because the audit's result order is
        // not relied on.
        Assert.Equal(["json.txt", "utf16.txt", "utf8.txt"], findings.Select(x => x.FileName).Order());
        // Every finding points at the value at index 1, so neither other entry matched anything.
        Assert.All(findings, x => Assert.Equal(1, x.KnownValueIndex));
    }
}
