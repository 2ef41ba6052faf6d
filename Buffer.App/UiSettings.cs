/*
 * Holds interface preferences and window geometry, stored with System.Text.Json as
 * ui-settings.json under a profile folder. Load never throws for a missing, unreadable or
 * malformed file and returns defaults instead. Save writes indented JSON to a .tmp file and then
 * moves it over the target, so an interrupted write leaves the previous file intact.
 */
using System.Text.Json;

namespace Buffer.App;

public sealed class UiSettings
{
    public string LayoutMode { get; set; } = "compact";
    public string Theme { get; set; } = "system";
    public bool Topmost { get; set; }
    public bool CorrectLayout { get; set; } = true;
    public bool FuzzySearch { get; set; } = true;
    public bool Suggestions { get; set; } = true;
    public bool SaveAll { get; set; }
    public bool StrictUnknownSource { get; set; }
    public string[] ExcludedExecutables { get; set; } = [];
    public string Hotkey { get; set; } = "Ctrl + Alt + V";
    public string NotesHotkey { get; set; } = "Ctrl + Alt + N";
    public double NotesWidth { get; set; } = 760;
    public double NotesHeight { get; set; } = 560;
    /// <summary>
    /// A null position means no location has been saved yet, and the notes window then centres
    /// itself.
    /// </summary>
    public double? NotesLeft { get; set; }
    public double? NotesTop { get; set; }
    public bool DiagnosticMode { get; set; }
    public bool AutoStart { get; set; }
    public double CompactWidth { get; set; } = 550;
    public double CompactHeight { get; set; } = 790;
    public double PreviewWidth { get; set; } = 760;
    public double PreviewHeight { get; set; } = 790;
    /// <summary>
    /// A null position means no location has been saved.
    /// </summary>
    public double? Left { get; set; }
    public double? Top { get; set; }
    public static UiSettings Load(string profileRoot)
    {
        var path = System.IO.Path.Combine(profileRoot, "ui-settings.json");
        if (!System.IO.File.Exists(path)) return new UiSettings();
        // A JSON null literal deserializes to null and is replaced with defaults. Properties
        // missing from the file keep their initializer values.
        try { return System.Text.Json.JsonSerializer.Deserialize<UiSettings>(System.IO.File.ReadAllText(path)) ?? new UiSettings(); }
        catch (System.Exception exception) when (exception is System.IO.IOException or System.Text.Json.JsonException or System.UnauthorizedAccessException) { return new UiSettings(); }
    }
    public void Save(string profileRoot)
    {
        // Unlike Load, Save lets IO and permission exceptions reach the caller.
        System.IO.Directory.CreateDirectory(profileRoot);
        var path = System.IO.Path.Combine(profileRoot, "ui-settings.json");
        System.IO.File.WriteAllText(path + ".tmp", System.Text.Json.JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        System.IO.File.Move(path + ".tmp", path, overwrite: true);
    }
}
