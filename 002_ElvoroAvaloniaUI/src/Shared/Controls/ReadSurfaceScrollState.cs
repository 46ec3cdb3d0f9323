namespace Elvoro.AvaloniaUI.Shared.Controls;

/// <summary>
/// Where a read surface was scrolled to, per subject. A session keeps one and hands it to its
/// <see cref="ReadSurfaceScrollHost"/>, so reopening a peek or an editor on the same subject
/// returns to the same place.
/// </summary>
public sealed class ReadSurfaceScrollState
{
    private readonly Dictionary<object, double> _offsets = new();

    /// <summary>Records the vertical offset for <paramref name="key"/>; a null key records nothing.</summary>
    internal void Remember(object? key, double verticalOffset)
    {
        if (key is not null)
            _offsets[key] = Math.Max(0, verticalOffset);
    }

    /// <summary>The recorded vertical offset for <paramref name="key"/>, or null when there is none.</summary>
    internal double? Recall(object? key) =>
        key is not null && _offsets.TryGetValue(key, out var offset) ? offset : null;
}
