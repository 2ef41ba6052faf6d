/*
 * Keeps a list of copied-item cards and shows a filtered, sorted and grouped subset of it. There
 * are two modes. Before AttachProduction, Refresh filters Cards locally (the demo uses this).
 * After it, every Refresh starts an asynchronous search through the injected handler.
 * ApplySnapshot rebuilds Cards from versioned library snapshots, and search results carrying a
 * different version are thrown away. RangeObservableCollection swaps the visible list with a
 * single Reset notification, and SyntheticCards supplies the demo cards, including a drawn bitmap.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using Buffer.Core;
using Buffer.Search;

namespace Buffer.App;

public sealed class HistoryViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Passed unchanged to the search handler on every production search.
    /// </summary>
    public SearchOptions SearchOptions { get; set; } = new(true, true, true, 1);
    private string _searchQuery="";
    private string _filter="all";
    private string _layoutMode="compact";
    private string _sourceFilter="all";
    private string _message="";
    private int _periodDays;
    private bool _savedOnly;
    private bool _pinnedOnly;
    private bool _topmost;
    private bool _paused;
    private HistoryCardViewModel? _selectedCard;
    private HistoryCardViewModel? _deletedCard;
    /// <summary>
    /// Whether this is set decides the mode: it makes IsProduction true and sends Refresh down the
    /// asynchronous path.
    /// </summary>
    private Func<string, SearchFilter, SearchOptions, CancellationToken, Task<SearchResult>>? _searchHandler;
    private Func<HistoryCardViewModel, Task>? _previewHandler;
    /// <summary>
    /// Always the source of the newest search only; older searches are cancelled when a new one
    /// starts.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;
    private IEventSink _events = new NullEventSink();
    /// <summary>
    /// Version of the last applied snapshot. It is reset to 0 on attach so the first snapshot is
    /// always accepted, and it is compared against each search result.
    /// </summary>
    private long _libraryVersion;
    private bool _captureAvailable;
    private string? _statusOverride;
    /// <summary>
    /// Set from outside through SetUndoAvailable; in production mode CanUndo reads only this, never
    /// _deletedCard.
    /// </summary>
    private bool _productionCanUndo;
    private bool _isSearching;
    public ObservableCollection<HistoryCardViewModel> Cards { get; } = [];
    public RangeObservableCollection<HistoryCardViewModel> VisibleItems { get; } = new();
    public ObservableCollection<string> Suggestions { get; } = [];
    /// <summary>
    /// Demo cards are added before Refresh because the initial selection is picked from
    /// VisibleItems. The card with Id "release" is preferred, falling back to the first visible
    /// card.
    /// </summary>
    public HistoryViewModel(bool demo)
    {
        IsDemo = demo;
        // Groups the visible cards by each card's GroupLabel property.
        GroupedItems = new ListCollectionView(VisibleItems);
        GroupedItems.GroupDescriptions.Add(new PropertyGroupDescription("GroupLabel"));
        if(demo) foreach(var card in SyntheticCards.Create()) Cards.Add(card);
        Refresh();
        SelectedCard = VisibleItems.FirstOrDefault(x=>x.Id=="release") ?? VisibleItems.FirstOrDefault();
    }
    public ICollectionView GroupedItems { get; }
    public bool IsDemo { get; }
    public bool IsProduction => _searchHandler is not null;
    public bool CaptureAvailable { get => _captureAvailable; set { _captureAvailable = value; Notify(nameof(CaptureStatus)); } }
    public string? StatusOverride { get => _statusOverride; set { _statusOverride = value; Notify(nameof(CaptureStatus)); } }
    public bool IsSearching { get => _isSearching; private set { _isSearching = value; Notify(nameof(IsSearching)); } }
    /// <summary>
    /// Only this filter setter skips equal values; the other filter setters refresh even when
    /// assigned their current value.
    /// </summary>
    public string SearchQuery {get=>_searchQuery; set { if(_searchQuery==value)return; _searchQuery=value; Notify();Refresh(); }}
    public string Filter {get=>_filter; set {_filter=value;Notify();Refresh();}}
    public string SourceFilter {get=>_sourceFilter; set {_sourceFilter=value;Notify();Refresh();}}
    public int PeriodDays {get=>_periodDays; set {_periodDays=value;Notify();Refresh();}}
    public bool SavedOnly {get=>_savedOnly; set {_savedOnly=value;Notify();Refresh();}}
    public bool PinnedOnly {get=>_pinnedOnly; set {_pinnedOnly=value;Notify();Refresh();}}
    /// <summary>
    /// Any value other than "preview" is stored as "compact". The guard compares the raw value, so
    /// assigning an unknown string can still raise a notification.
    /// </summary>
    public string LayoutMode { get=>_layoutMode; set { if(_layoutMode==value)return; _layoutMode=value=="preview"?"preview":"compact"; Notify(); Notify(nameof(IsPreview)); } }
    public bool IsPreview => LayoutMode=="preview";
    public bool Topmost {get=>_topmost;set {_topmost=value;Notify();}}
    public bool Paused { get=>_paused; set { _paused=value; Notify(); Notify(nameof(CaptureStatus)); } }
    /// <summary>
    /// Precedence: an explicit override, then demo mode, then paused, then capture not yet
    /// available, else enabled.
    /// </summary>
    public string CaptureStatus => StatusOverride ?? (IsDemo ? "● Демонстрационные данные" : Paused ? "● Сбор приостановлен" : !CaptureAvailable ? "● Запуск сбора…" : "● Сбор включён");
    public string Message {get=>_message; set {_message=value;Notify();Notify(nameof(HasMessage));}}
    public bool HasMessage => !string.IsNullOrEmpty(Message);
    public bool CanUndo => IsProduction ? _productionCanUndo : _deletedCard is not null;
    public HistoryCardViewModel? SelectedCard { get => _selectedCard; set { _selectedCard=value; Notify(); Notify(nameof(HasSelection)); } }
    public bool HasSelection => SelectedCard is not null;
    public bool IsEmpty => VisibleItems.Count==0;
    public string EmptyTitle => Cards.Count==0 ? "История пока пуста" : "Ничего не найдено";
    public string EmptyHint => Cards.Count==0 ? (IsDemo ? "Демонстрационная история очищена." : "Копируйте текст, изображения или файлы — они появятся здесь.") : "Попробуйте другой запрос или фильтр.";
    public string CountLabel => $"{VisibleItems.Count} из {Cards.Count} карточек";
    /// <summary>
    /// In production mode the search runs fire-and-forget and this method returns before results
    /// arrive; the rest is the local path.
    /// </summary>
    public void Refresh()
    {
        if(_searchHandler is not null) { _ = RefreshProductionAsync(); return; }
        var selectedId=SelectedCard?.Id;
        var query=SearchQuery.Trim();
        // Filter "text" also matches cards of kind "url". The query is trimmed and matched
        // case-insensitively as a substring of title, full text or source. Sorting puts pinned
        // cards first in ascending PinOrder (unpinned cards all sort as 0), then newest first,
        // then Id ordinally. For example, pinned cards with orders 2 and -1 come out as -1, 2.
        var filtered=Cards
            .Where(x=>(!SavedOnly||x.IsSaved)&&(!PinnedOnly||x.IsPinned)&&(Filter=="all"||x.Kind==Filter||(Filter=="text"&&x.Kind=="url"))&&(SourceFilter=="all"||x.Source==SourceFilter)
                       &&(PeriodDays==0||x.LastCopiedAt>=DateTimeOffset.UtcNow.AddDays(-PeriodDays))
                       &&(query.Length==0||$"{x.Title}\n{x.FullText}\n{x.Source}".Contains(query,StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(x=>x.IsPinned).ThenBy(x=>x.IsPinned?x.PinOrder:0).ThenByDescending(x=>x.LastCopiedAt).ThenBy(x=>x.Id,StringComparer.Ordinal).ToList();
        // Local matches have no match kind, and the highlight uses the trimmed query.
        foreach(var result in filtered) { result.IsSearchResult = query.Length > 0; result.EffectiveQuery = query; result.MatchKind=""; result.NotifyAll(); }
        VisibleItems.ReplaceAll(filtered);
        // The selection is restored after the list is replaced, since the previously selected card
        // may have been filtered out.
        SelectedCard = Reselect(selectedId);
        Suggestions.Clear();
        // Up to two distinct titles that contain the query but are not equal to it, ignoring case.
        if(query.Length>0)
            foreach(var title in Cards.Select(x=>x.Title).Where(x=>x.Contains(query,StringComparison.OrdinalIgnoreCase)&&!x.Equals(query,StringComparison.OrdinalIgnoreCase)).Distinct().Take(2)) Suggestions.Add(title);
        Notify(nameof(IsEmpty));Notify(nameof(EmptyTitle));Notify(nameof(EmptyHint));Notify(nameof(CountLabel));
        SearchResultsPublished?.Invoke(SearchQuery.Length==0);
    }
    public void TogglePin(HistoryCardViewModel card)
    {
        card.IsPinned=!card.IsPinned;
        // The flag is flipped first, so this card's own old PinOrder takes part in the minimum,
        // which also keeps the sequence non-empty. With pinned orders 1 and 2 and this card at 0,
        // it gets -1 and sorts to the top. Pinning also saves the card.
        if(card.IsPinned){card.IsSaved=true;card.PinOrder=Cards.Where(x=>x.IsPinned).Select(x=>x.PinOrder).DefaultIfEmpty().Min()-1;}
        Refresh();
    }
    public void ToggleSave(HistoryCardViewModel card)
    {
        card.IsSaved=!card.IsSaved;
        // Unsaving also unpins, so a pinned card is always saved after these toggles.
        if(!card.IsSaved) card.IsPinned=false;
        Refresh();
    }

    /// <summary>
    /// A value of -1 means no pending removal. Otherwise it holds the position the removed card had
    /// in VisibleItems, which is used for the next selection.
    /// </summary>
    private int _removedIndex = -1;
    public void PrepareRemoval(HistoryCardViewModel card) => _removedIndex=VisibleItems.IndexOf(card);

    /// <summary>
    /// Keeps the same card when still visible. Otherwise it takes the card at the removed position,
    /// clamped to the end: index 4 with 3 items left gives index 2. Failing both, it takes the
    /// first card. The pending index is consumed either way.
    /// </summary>
    private HistoryCardViewModel? Reselect(string? selectedId)
    {
        var selection=VisibleItems.FirstOrDefault(x=>x.Id==selectedId);
        if(selection is null&&_removedIndex>=0&&VisibleItems.Count>0)
            selection=VisibleItems[Math.Min(_removedIndex,VisibleItems.Count-1)];
        _removedIndex=-1;
        return selection ?? VisibleItems.FirstOrDefault();
    }

    /// <summary>
    /// The local undo holds one card only, so a second deletion replaces the first.
    /// </summary>
    public void DeleteSelected()
    {
        if(SelectedCard is null)return;
        _deletedCard=SelectedCard;
        Cards.Remove(_deletedCard);Refresh();
        Message="Карточка удалена";Notify(nameof(CanUndo));
    }
    public void UndoDelete()
    {
        if(_deletedCard is null)return;
        var card=_deletedCard;
        // The card is appended, but Refresh re-sorts, so its position in Cards does not affect the
        // view.
        Cards.Add(card);_deletedCard=null;Refresh();
        SelectedCard=card;Message="Удаление отменено";Notify(nameof(CanUndo));
    }
    public void MovePinnedUp(HistoryCardViewModel card)
    {
        if(!card.IsPinned)return;
        // Min cannot be empty here because this card is pinned. Taking one less than the current
        // minimum moves it to the top.
        card.PinOrder=Cards.Where(x=>x.IsPinned).Min(x=>x.PinOrder)-1;
        Refresh();
    }
    public void RefreshTheme(){foreach(var card in Cards)card.NotifyAll();}
    /// <summary>
    /// Cancels any running search and clears the version so the next snapshot is accepted. It does
    /// not refresh by itself; the next Refresh or snapshot does.
    /// </summary>
    public void AttachProduction(Func<string, SearchFilter, SearchOptions, CancellationToken, Task<SearchResult>> search, Func<HistoryCardViewModel,Task> preview, IEventSink events)
    { _searchCancellation?.Cancel(); _libraryVersion=0; _searchHandler=search; _previewHandler=preview; _events=events; }
    /// <summary>
    /// Older snapshots are ignored, and an equal version is reapplied. Existing card view models
    /// are reused by their "D"-formatted Guid id so their state carries over. Cards takes the
    /// snapshot's order, and ids absent from the snapshot are dropped.
    /// </summary>
    public void ApplySnapshot(HistorySnapshot snapshot)
    { if(snapshot.Version<_libraryVersion)return; _libraryVersion=snapshot.Version; var existing=Cards.ToDictionary(x=>x.Id,StringComparer.Ordinal); var updated=new List<HistoryCardViewModel>(snapshot.Items.Count); foreach(var item in snapshot.Items){ var id=item.Id.ToString("D"); if(existing.TryGetValue(id,out var card)) {card.Update(item); updated.Add(card);} else updated.Add(HistoryCardViewModel.FromCore(item)); } Cards.Clear(); foreach(var item in updated)Cards.Add(item); Refresh(); }
    /// <summary>
    /// Each call replaces the cancellation source, so only the newest request can publish results.
    /// </summary>
    private async Task RefreshProductionAsync()
    {
        _searchCancellation?.Cancel();
        _searchCancellation?.Dispose();
        var cancellation=new CancellationTokenSource();
        _searchCancellation=cancellation;
        IsSearching=true;
        var selectedId=SelectedCard?.Id;
        var query=SearchQuery;
        // "all", "url" and any other value give no kind restriction. Source "all" and a period of
        // 0 or less become null, meaning unrestricted.
        SearchFilter filter=new(Filter switch
        { "image"=>Buffer.Core.ContentKind.Image,"files"=>Buffer.Core.ContentKind.Files,"text"=>Buffer.Core.ContentKind.Text,_=>null},
            SavedOnly,PinnedOnly,SourceFilter=="all"?null:SourceFilter,PeriodDays<=0?null:DateTimeOffset.UtcNow.AddDays(-PeriodDays));
        var timer=System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var result=await _searchHandler!(query,filter,SearchOptions,cancellation.Token);
            // Results are dropped when superseded or when the library changed since this snapshot,
            // because hit ids could then point at cards that are absent.
            if(result is null||cancellation.IsCancellationRequested||result.LibraryVersion!=_libraryVersion)return;
            var byId=Cards.ToDictionary(x=>x.Id,StringComparer.Ordinal);
            var visible=new List<HistoryCardViewModel>();
            // Hit order is kept as returned with no re-sorting. Hits whose id is not in Cards are
            // skipped.
            foreach(var hit in result.Hits)
                if(byId.TryGetValue(hit.Id.ToString("D"),out var card))
                {
                    card.IsSearchResult=query.Length>0;
                    // For "layout" matches the highlight uses the query transformed by
                    // SearchService.SwapLayout instead of the typed text.
                    card.EffectiveQuery=hit.MatchKind=="layout"?Buffer.Search.SearchService.SwapLayout(query):query;
                    card.MatchKind=hit.MatchKind;
                    card.NotifyAll();
                    visible.Add(card);
                }
            VisibleItems.ReplaceAll(visible);
            SelectedCard=Reselect(selectedId);
            Suggestions.Clear();foreach(var suggestion in result.Suggestions)Suggestions.Add(suggestion);
            Notify(nameof(IsEmpty));Notify(nameof(EmptyTitle));Notify(nameof(EmptyHint));Notify(nameof(CountLabel));
            SearchResultsPublished?.Invoke(query.Length==0);
            // Reports the request version, hit count, distinct match kinds and elapsed
            // milliseconds.
            _events.Emit("search.completed","success",null,new Dictionary<string,object?>{["request_version"]=result.RequestVersion,["result_count"]=result.Hits.Count,["match_kinds"]=result.Hits.Select(x=>x.MatchKind).Distinct().ToArray(),["duration"]=timer.Elapsed.TotalMilliseconds});
        }
        catch(OperationCanceledException){}
        catch(Exception ex) when(ex is not OutOfMemoryException){ Message="Не удалось выполнить поиск. Код: search.failed"; }
        finally { if(ReferenceEquals(_searchCancellation,cancellation)) IsSearching=false; }
    }
    public event Action<bool>? SearchResultsPublished;
    /// <summary>
    /// The handler is called only for images without a preview yet, or for files whose availability
    /// was checked more than 30 seconds ago.
    /// </summary>
    public async Task RequestPreviewAsync(HistoryCardViewModel card)
    { if(_previewHandler is not null && ((card.HasImage && card.ImagePreview is null) || (card.HasFiles && DateTimeOffset.UtcNow-card.FileAvailabilityCheckedAt>TimeSpan.FromSeconds(30)))) await _previewHandler(card); }
    public void Shutdown(){_searchCancellation?.Cancel();_searchCancellation?.Dispose();_searchCancellation=null;}
    public void SetUndoAvailable(bool available){_productionCanUndo=available;Notify(nameof(CanUndo));}
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName]string? name=null)=>PropertyChanged?.Invoke(this,new(name));
}

/// <summary>
/// Lets the whole list be replaced with one Reset notification instead of one event per item.
/// </summary>
public sealed class RangeObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> values)
    {
        // Materialised first, so a source that enumerates this collection still reads the old
        // items before they are cleared.
        var newItems=values.ToList();
        // Throws if called from inside a CollectionChanged handler that another listener could
        // observe mid-change.
        CheckReentrancy();
        // Items is changed directly, so no per-item events fire; the Count, indexer and Reset
        // notifications below stand in for them.
        Items.Clear();
        foreach(var item in newItems)Items.Add(item);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}

internal static class SyntheticCards
{
    internal static IReadOnlyList<HistoryCardViewModel> Create()
    {
        var now=DateTimeOffset.UtcNow;
        // "release" is the newest card, which the constructor selects. Two cards are pinned, with
        // PinOrder 1 and 2.
        return [
            new(){Id="contact",Title="Контакты команды",FullText="Анна · дизайн — anna@north.example\nМихаил · разработка — mikhail@north.example\nОбщий канал: north.example/team",Source="Блокнот",LastCopiedAt=now.AddMinutes(-42),IsSaved=true,IsPinned=true,PinOrder=1},
            new(){Id="palette",Kind="image",Title="Палитра нового проекта",FullText="Тёплые нейтральные оттенки, терракотовый и шалфейный",Source="Paint",LastCopiedAt=now.AddMinutes(-46),ImagePreview=CreatePalette(),ImageSizeLabel="1600 × 1000 · 214 КБ",IsSaved=true,IsPinned=true,PinOrder=2},
            new(){Id="release",Title="План следующего релиза",FullText="На первой версии оставляем главное:\n— быстрый поиск по истории;\n— текст и изображения в одной ленте;\n— закрепление важных карточек;\n— сохранение библиотеки и экспорт в Excel.\n\nСледующая встреча — во вторник, в 11:00.",Source="Блокнот",LastCopiedAt=now},
            new(){Id="brief",Kind="url",Title="Бриф проекта",FullText="https://north.example/projects/new-identity/brief",Source="Microsoft Edge",LastCopiedAt=now.AddMinutes(-3),IsSaved=true},
            new(){Id="files",Kind="files",Title="Материалы проекта",FullText="C:/Design/Brief.pdf\nC:/Design/Reference.png\nC:/Design/Presentation.pptx",Source="Проводник",LastCopiedAt=now.AddMinutes(-6)}];
    }

    /// <summary>
    /// Draws two coloured halves, each with a circle, into a 320 by 200 bitmap at 96 DPI; shapes
    /// extending past the edges are cut off.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource CreatePalette()
    {
        var visual=new System.Windows.Media.DrawingVisual();
        using(var drawing=visual.RenderOpen())
        {
            drawing.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(230,223,207)),null,new System.Windows.Rect(0,0,160,200));
            drawing.DrawEllipse(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(208,139,86)),null,new System.Windows.Point(104,100),65,65);
            drawing.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(102,123,103)),null,new System.Windows.Rect(160,0,160,200));
            drawing.DrawEllipse(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(179,192,161)),null,new System.Windows.Point(290,190),100,100);
        }
        var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap(320,200,96,96,System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap immutable so it can be shared across threads.
        bitmap.Freeze();
        return bitmap;
    }
}
