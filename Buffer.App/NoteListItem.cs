/*
 * Wraps a Note as a bindable list row. It copies the note's id, text and update time, and derives
 * a title, a snippet and a time label from them. Title and Snippet are built from the trimmed,
 * non-empty lines of the text. Update swaps in the new text and time, then raises PropertyChanged
 * with a null name so bindings reread every property.
 */
using Buffer.Core;

namespace Buffer.App;

public sealed class NoteListItem(Note note) : System.ComponentModel.INotifyPropertyChanged
{
    private static readonly System.Globalization.CultureInfo Russian = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public System.Guid Id { get; } = note.Id;
    public string Text { get; private set; } = note.Text;
    public System.DateTimeOffset UpdatedAt { get; private set; } = note.UpdatedAt;

    public string Title
    {
        // The first non-empty line is the title, so a note with only blank lines shows the
        // placeholder.
        get => Shorten(Lines().FirstOrDefault() ?? "Без текста", 80);
    }

    public string Snippet
    {
        get => Shorten(string.Join(" ", Lines().Skip(1)), 140);
    }

    public string TimeLabel
    {
        get
        {
            // Today's notes show only the time, such as 14:05. Earlier dates in the current year
            // use the Russian "d MMM" form, and older years show dd.MM.yyyy.
            var local = UpdatedAt.ToLocalTime(); var now = System.DateTimeOffset.Now.Date; return local.Date == now ? local.ToString("HH:mm", Russian) : local.Year == now.Year ? local.ToString("d MMM", Russian) : local.ToString("dd.MM.yyyy", Russian);
        }
    }

    public void Update(Note note)
    {
        Text = note.Text; UpdatedAt = note.UpdatedAt; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(null));
    }

    private IEnumerable<string> Lines()
        => Text.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0);

    /// <summary>
    /// The trailing-space trim runs before the ellipsis is added, so a value of 150 characters
    /// becomes at most 80 characters plus "…".
    /// </summary>
    private static string Shorten(string value, int length)
        => value.Length > length ? value[..length].TrimEnd() + "…" : value;
}
