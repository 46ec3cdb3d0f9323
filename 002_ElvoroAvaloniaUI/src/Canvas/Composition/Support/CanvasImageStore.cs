using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.Diagnostics;

namespace Elvoro.AvaloniaUI.Canvas.Composition.Support;

/// <summary>
/// Decoded image bitmaps for a canvas, one per image asset, decoded off the UI thread at the size
/// the canvas shows them (the longest side in screen pixels, rounded up to a power of two). A
/// request the store cannot serve yet returns what it has (a smaller decode, or nothing) and
/// raises <see cref="ImageDecoded"/> on the UI thread once the decode lands. Resident bytes are
/// counted against a budget; the owner trims to it, sparing the assets it still shows.
/// </summary>
internal sealed class CanvasImageStore : IDisposable
{
    private const int MinimumDecodeSide = 64;
    private const int MaximumDecodeSide = 4096;
    private const long DefaultByteBudget = 192L * 1024 * 1024;

    private static readonly ILogger Log = AppLogging.CreateLoggerSafe(nameof(CanvasImageStore));

    private readonly Dictionary<Guid, Entry> _entries = new();
    private readonly Dictionary<Guid, (int Width, int Height)?> _sourceDimensions = new();
    private readonly long _byteBudget;
    private long _useClock;

    public CanvasImageStore(long byteBudget = DefaultByteBudget)
    {
        _byteBudget = byteBudget;
    }

    /// <summary>Raised on the UI thread with the asset id when a decode has landed.</summary>
    public event Action<Guid>? ImageDecoded;

    /// <summary>Bytes held by the resident decodes (width x height x 4 each).</summary>
    public long ResidentBytes { get; private set; }

    /// <summary>The number of assets with a resident decode.</summary>
    public int Count => _entries.Count(pair => pair.Value.Image is not null);

    /// <summary>Whether the resident decodes exceed the byte budget.</summary>
    public bool OverBudget => ResidentBytes > _byteBudget;

    /// <summary>
    /// The decode of <paramref name="asset"/> for a display of <paramref name="longestSidePx"/>
    /// pixels. Returns the resident decode when it is large enough; otherwise starts a decode at
    /// the needed size and returns the resident one (possibly null) meanwhile.
    /// </summary>
    public SKImage? Get(ImageAsset asset, int longestSidePx)
    {
        ArgumentNullException.ThrowIfNull(asset);
        var id = asset.Id.Value;
        var wanted = DecodeSide(longestSidePx);
        if (!_entries.TryGetValue(id, out var entry))
        {
            entry = new Entry();
            _entries[id] = entry;
        }

        entry.LastUse = ++_useClock;
        if (entry.Failed || entry.DecodedSide >= wanted || entry.PendingSide >= wanted)
            return entry.Image;

        StartDecode(id, asset.LocalPath, asset.IsVector, wanted, entry);
        return entry.Image;
    }

    /// <summary>
    /// The pixel size of the asset's source image: the recorded size when the asset carries one,
    /// else read from the file header. Null when the file can't be read.
    /// </summary>
    public (int Width, int Height)? SourceDimensions(ImageAsset asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        if (asset.Width is > 0 && asset.Height is > 0)
            return (asset.Width.Value, asset.Height.Value);

        var id = asset.Id.Value;
        if (_sourceDimensions.TryGetValue(id, out var known))
            return known;

        (int Width, int Height)? read = null;
        try
        {
            using var codec = File.Exists(asset.LocalPath) ? SKCodec.Create(asset.LocalPath) : null;
            if (codec is not null)
                read = (codec.Info.Width, codec.Info.Height);
        }
        catch (Exception ex)
        {
            Log.LogDebug(ex, "Could not read the image size of asset {AssetId}", id);
        }

        _sourceDimensions[id] = read;
        return read;
    }

    /// <summary>Drops the decodes of every asset not in <paramref name="liveAssetIds"/>.</summary>
    public void ReconcileToLiveAssets(IReadOnlySet<Guid> liveAssetIds)
    {
        ArgumentNullException.ThrowIfNull(liveAssetIds);
        foreach (var id in _entries.Keys.Where(id => !liveAssetIds.Contains(id)).ToList())
            Remove(id);
        foreach (var id in _sourceDimensions.Keys.Where(id => !liveAssetIds.Contains(id)).ToList())
            _sourceDimensions.Remove(id);
    }

    /// <summary>
    /// Drops least recently used decodes, never those of <paramref name="protectedAssetIds"/>, until
    /// the resident bytes fit the budget (or only protected ones are left).
    /// </summary>
    public void TrimToBudget(IReadOnlySet<Guid> protectedAssetIds)
    {
        ArgumentNullException.ThrowIfNull(protectedAssetIds);
        if (!OverBudget)
            return;

        var candidates = _entries
            .Where(pair => pair.Value.Image is not null && !protectedAssetIds.Contains(pair.Key))
            .OrderBy(pair => pair.Value.LastUse)
            .Select(pair => pair.Key)
            .ToList();
        foreach (var id in candidates)
        {
            if (!OverBudget)
                break;
            Remove(id);
        }
    }

    /// <summary>
    /// Releases every decode (the layer left the visual tree); decodes still running are
    /// discarded when they land. Later requests decode again.
    /// </summary>
    public void Dispose()
    {
        foreach (var id in _entries.Keys.ToList())
            Remove(id);
        _sourceDimensions.Clear();
    }

    private void Remove(Guid id)
    {
        if (!_entries.Remove(id, out var entry))
            return;
        if (entry.Image is { } image)
        {
            ResidentBytes -= BytesOf(image);
            image.Dispose();
        }

        // A decode still running for this entry finds it gone and discards its result.
        entry.Removed = true;
    }

    private void StartDecode(Guid id, string path, bool isVector, int side, Entry entry)
    {
        entry.PendingSide = side;
        Task.Run(() => Decode(path, isVector, side)).ContinueWith(task =>
        {
            var decoded = task.IsCompletedSuccessfully ? task.Result : null;
            Dispatcher.UIThread.Post(() => Land(id, entry, side, decoded));
        }, TaskScheduler.Default);
    }

    private void Land(Guid id, Entry entry, int side, SKImage? decoded)
    {
        if (entry.Removed || !ReferenceEquals(_entries.GetValueOrDefault(id), entry))
        {
            decoded?.Dispose();
            return;
        }

        if (entry.PendingSide == side)
            entry.PendingSide = 0;
        if (decoded is null)
        {
            entry.Failed = entry.Image is null;
            return;
        }

        if (entry.Image is { } previous)
        {
            ResidentBytes -= BytesOf(previous);
            previous.Dispose();
        }

        entry.Image = decoded;
        entry.DecodedSide = side;
        ResidentBytes += BytesOf(decoded);
        ImageDecoded?.Invoke(id);
    }

    private static SKImage? Decode(string path, bool isVector, int side)
    {
        if (isVector || string.IsNullOrEmpty(path) || !File.Exists(path))
            return null;
        try
        {
            using var data = SKData.Create(path);
            if (data is null)
                return null;
            using var full = SKImage.FromEncodedData(data);
            if (full is null)
                return null;

            var longest = Math.Max(full.Width, full.Height);
            var scale = longest <= side ? 1.0 : side / (double)longest;
            var width = Math.Max(1, (int)Math.Round(full.Width * scale));
            var height = Math.Max(1, (int)Math.Round(full.Height * scale));
            var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
            using var surface = SKSurface.Create(info);
            if (surface is null)
                return null;
            using (var paint = new SKPaint { IsAntialias = true })
            {
                surface.Canvas.DrawImage(full, new SKRect(0, 0, width, height),
                    new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
            }

            return surface.Snapshot();
        }
        catch (Exception ex)
        {
            Log.LogDebug(ex, "Could not decode image {Path}", path);
            return null;
        }
    }

    /// <summary>The decode side for a display size: a power of two from 64 up to 4096.</summary>
    private static int DecodeSide(int longestSidePx)
    {
        var side = MinimumDecodeSide;
        while (side < longestSidePx && side < MaximumDecodeSide)
            side *= 2;
        return side;
    }

    private static long BytesOf(SKImage image) => (long)image.Width * image.Height * 4L;

    private sealed class Entry
    {
        public SKImage? Image;
        public int DecodedSide;
        public int PendingSide;
        public long LastUse;
        public bool Failed;
        public bool Removed;
    }
}
