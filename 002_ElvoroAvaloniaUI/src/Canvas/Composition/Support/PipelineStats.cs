/*
 * Holds process-wide rendering statistics for five panes. Each pane is a PaneStats whose recorders
 * overwrite the latest figures and whose properties read them back. Every field goes through
 * Volatile reads and writes so another thread sees recent values. Each field stands alone, so a
 * reader can observe figures from two different recordings. Enabled is a global switch kept here
 * for callers to consult.
 */
using System.Threading;

namespace Elvoro.AvaloniaUI.Canvas.Composition.Support;

public static class PipelineStats
{
    public static volatile bool Enabled;

    public sealed class PaneStats
    {
        private double _lastMs, _emaMs, _worstMs, _batchBuildMs, _layoutMs, _syncMs, _geometryMs;
        private int _itemCount, _recipeCount, _effectChannelCount;
        private int _pictureStoreCount, _imageStoreCount, _rerecordCount;
        private long _imageStoreBytes;
        private string? _ambientEffectType;
        private double _cadenceMs;

        public double LastMs => Volatile.Read(ref _lastMs);
        public double EmaMs => Volatile.Read(ref _emaMs);
        public double WorstMs => Volatile.Read(ref _worstMs);
        public int ItemCount => Volatile.Read(ref _itemCount);
        public int RecipeCount => Volatile.Read(ref _recipeCount);
        public int EffectChannelCount => Volatile.Read(ref _effectChannelCount);
        public int PictureStoreCount => Volatile.Read(ref _pictureStoreCount);
        public int RerecordCount => Volatile.Read(ref _rerecordCount);
        public double BatchBuildMs => Volatile.Read(ref _batchBuildMs);
        public double LayoutMs => Volatile.Read(ref _layoutMs);
        public double SyncMs => Volatile.Read(ref _syncMs);
        public double GeometryMs => Volatile.Read(ref _geometryMs);
        public long ImageStoreBytes => Volatile.Read(ref _imageStoreBytes);
        public int ImageStoreCount => Volatile.Read(ref _imageStoreCount);
        public string? AmbientEffectType => Volatile.Read(ref _ambientEffectType);
        public double CadenceMs => Volatile.Read(ref _cadenceMs);

        public void RecordRender(double elapsedMs, int itemCount, int recipeCount, int effectChannelCount)
        {
            Volatile.Write(ref _lastMs, elapsedMs);
            // Each render moves the average 20% toward the new time: with an average of 10 and a
            // 20 ms render it becomes 12. The average starts at 0, so the first sample seeds it
            // directly.
            Volatile.Write(ref _emaMs, PipelineStatsMath.Ema(Volatile.Read(ref _emaMs), elapsedMs, alpha: 0.2d));
            // Worst only rises; nothing in this class lowers it.
            if (elapsedMs > Volatile.Read(ref _worstMs))
                Volatile.Write(ref _worstMs, elapsedMs);
            Volatile.Write(ref _itemCount, itemCount);
            Volatile.Write(ref _recipeCount, recipeCount);
            Volatile.Write(ref _effectChannelCount, effectChannelCount);
        }

        /// <summary>
        /// The timing phases default to 0, so a call that omits them overwrites earlier values with
        /// 0 rather than keeping them.
        /// </summary>
        public void RecordWorkspaceBatch(int pictureStoreCount, int rerecordCount, double batchBuildMs,
            double layoutMs = 0d, double syncMs = 0d, double geometryMs = 0d)
        {
            Volatile.Write(ref _pictureStoreCount, pictureStoreCount);
            Volatile.Write(ref _rerecordCount, rerecordCount);
            Volatile.Write(ref _batchBuildMs, batchBuildMs);
            Volatile.Write(ref _layoutMs, layoutMs);
            Volatile.Write(ref _syncMs, syncMs);
            Volatile.Write(ref _geometryMs, geometryMs);
        }

        public void RecordImageStore(long bytes, int count)
        {
            Volatile.Write(ref _imageStoreBytes, bytes);
            Volatile.Write(ref _imageStoreCount, count);
        }

        public void RecordAmbient(string effectType, double cadenceMs)
        {
            Volatile.Write(ref _ambientEffectType, effectType);
            Volatile.Write(ref _cadenceMs, cadenceMs);
        }
    }

    /// <summary>
    /// One shared instance per pane, so every caller holding the reference writes and reads the
    /// same figures.
    /// </summary>
    public static readonly PaneStats Workspace = new();
    public static readonly PaneStats Corkboard = new();
    public static readonly PaneStats Map = new();
    public static readonly PaneStats Chart = new();
    public static readonly PaneStats Ambient = new();
}
