/*
 * Decodes the PNG representation of history items into frozen thumbnails 240 pixels wide and keeps
 * them in a byte-bounded LRU cache keyed by item id and content version. A single-slot semaphore
 * serializes lookups, decodes and evictions, so the dictionary, list and byte total need no other
 * locking. Each entry stores its list node, so a hit moves it to the most recent end without
 * searching.
 */
using Buffer.Core.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;

namespace Buffer.App.Services;

internal sealed class PreviewCache
{
    private long _bytes;
    private readonly long _maximumBytes;
    private readonly TestHooks? _hooks;
    private readonly SemaphoreSlim _decoder = new(1, 1);
    private readonly Dictionary<string, Cached> _cache = [];
    private readonly LinkedList<string> _lru = [];
    public PreviewCache(long maximumBytes, TestHooks? hooks = null) { _maximumBytes = maximumBytes; _hooks = hooks; }
    public async Task<BitmapSource?> GetAsync(Buffer.Core.HistoryItem item, CancellationToken token)
    {
        var png = item.Content.Representations.FirstOrDefault(x => x.Format == "image/png");
        if (png is null) return null;
        // Including ContentVersion gives an edited item a new key; its older entry stays until it
        // ages out of the LRU.
        var key = item.Id.ToString("N") + ":" + item.ContentVersion;
        await _decoder.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (_cache.TryGetValue(key, out var cached)) { _lru.Remove(cached.Node); _lru.AddLast(cached.Node); return cached.Image; }
            var bitmap = await Task.Run(() => Decode(png.Data, 240), token).ConfigureAwait(false);
            // Size counts 4 bytes per Pbgra32 pixel, e.g. 240 by 135 gives 129,600 bytes; checked
            // makes overflow throw instead of wrapping.
            var bytes = checked((long)bitmap.PixelWidth * bitmap.PixelHeight * 4);
            // An image larger than the whole budget is returned but not cached, so it cannot empty
            // the cache.
            if (bytes <= _maximumBytes)
            {
                // Evicts from the least recently used end until the new image fits.
                while (_bytes + bytes > _maximumBytes && _lru.First is { } first)
                {
                    var old = _cache[first.Value]; _bytes -= old.Bytes; _cache.Remove(first.Value); _lru.RemoveFirst();
                }
                var node = _lru.AddLast(key);
                _cache.Add(key, new(bitmap, bytes, node)); _bytes += bytes;
            }
            // The hook runs while the semaphore is still held, so a test can pause between caching
            // and returning.
            if (_hooks is not null) await _hooks.ReachAsync("preview.before_publish", token).ConfigureAwait(false);
            return bitmap;
        }
        finally { _decoder.Release(); }
    }
    public static BitmapSource Decode(byte[] png, int decodeWidth = 0)
    {
        // OnLoad reads the whole stream during EndInit, so disposing the stream on return does not
        // affect the image; the pixels are then copied into a new frozen Pbgra32 bitmap usable
        // from other threads, with DPI falling back to 96 when the image reports none.
        using var stream = new MemoryStream(png, false);
        var image = new BitmapImage();
        image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
        if (decodeWidth > 0) image.DecodePixelWidth = decodeWidth;
        image.StreamSource = stream;
        image.EndInit();
        var converted = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
        var stride = checked(converted.PixelWidth * 4);
        var pixels = new byte[checked(stride * converted.PixelHeight)];
        converted.CopyPixels(pixels, stride, 0);
        var result = BitmapSource.Create(converted.PixelWidth, converted.PixelHeight, image.DpiX > 0 ? image.DpiX : 96, image.DpiY > 0 ? image.DpiY : 96,
            System.Windows.Media.PixelFormats.Pbgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }
    private sealed record Cached(BitmapSource Image, long Bytes, LinkedListNode<string> Node);
}
