using System.ComponentModel;
using System.Windows.Media.Imaging;
using Buffer.Core;

namespace Buffer.App;

/// <summary>
/// One card of the panel. Production cards come from a HistoryItem and keep it in CoreItem; demo
/// cards are filled in directly. Kind is "text", "url", "image" or "files", as the filters use it.
/// </summary>
public sealed class HistoryCardViewModel : INotifyPropertyChanged
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "text";
    public string Title { get; set; } = "";
    public string FullText { get; set; } = "";
    public string Source { get; set; } = "";
    public DateTimeOffset LastCopiedAt { get; set; }
    public bool IsSaved { get; set; }
    public bool IsPinned { get; set; }
    public long PinOrder { get; set; }
    public BitmapSource? ImagePreview { get; set; }
    public string ImageSizeLabel { get; set; } = "";
    public bool IsSearchResult { get; set; }
    public string EffectiveQuery { get; set; } = "";
    public string MatchKind { get; set; } = "";
    public string FileAvailabilityText { get; set; } = "";
    public DateTimeOffset FileAvailabilityCheckedAt { get; set; }
    public HistoryItem? CoreItem { get; private set; }

    /// <summary>The title, or the first line of the text for a card that has none.</summary>
    public string Heading => Title.Length > 0 ? Title : FullText.Split('\n', 2)[0].Trim() is { Length: > 0 } line ? line : Kind == "image" ? "Изображение" : "Без текста";
    public bool HasImage => Kind == "image";
    public bool HasFiles => Kind == "files";
    /// <summary>Pinned cards form their own group; the rest are grouped by the local day of the last copy.</summary>
    public string GroupLabel
    {
        get
        {
            if (IsPinned) return "Закреплённые";
            var days = (DateTime.Today - LastCopiedAt.ToLocalTime().Date).TotalDays;
            return days <= 0 ? "Сегодня" : days == 1 ? "Вчера" : "Ранее";
        }
    }
    public string TimeLabel => LastCopiedAt.ToLocalTime().ToString(LastCopiedAt.ToLocalTime().Date == DateTime.Today ? "HH:mm" : "dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));

    public event PropertyChangedEventHandler? PropertyChanged;

    public static HistoryCardViewModel FromCore(HistoryItem item)
    {
        var card = new HistoryCardViewModel { Id = item.Id.ToString("D") };
        card.Update(item);
        return card;
    }

    /// <summary>
    /// Takes every shown value from the item and notifies. A loaded image preview is kept, because
    /// an item's content never changes under the same id.
    /// </summary>
    public void Update(HistoryItem item)
    {
        CoreItem = item;
        Kind = item.Kind switch { ContentKind.Url => "url", ContentKind.Image => "image", ContentKind.Files => "files", _ => "text" };
        Title = item.Title;
        FullText = item.Kind == ContentKind.Files ? string.Join('\n', item.Content.FilePaths) : item.Content.Text;
        Source = item.Content.Source ?? "";
        LastCopiedAt = item.LastCopiedAt;
        IsSaved = item.IsSaved;
        IsPinned = item.IsPinned;
        PinOrder = item.PinOrder;
        var png = item.Content.Representations.FirstOrDefault(x => x.Format == PayloadFormats.Png);
        ImageSizeLabel = png is null ? "" : $"{png.Width} × {png.Height} · {Math.Max(1, png.Data.Length / 1024)} КБ";
        NotifyAll();
    }

    /// <summary>A null name tells bindings that every property may have changed.</summary>
    public void NotifyAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
