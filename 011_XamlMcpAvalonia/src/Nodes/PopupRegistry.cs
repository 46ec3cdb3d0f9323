using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.VisualTree;

namespace XamlMcp.Avalonia.Nodes;

/// <summary>
/// Tracks open popups so that their owning top-levels can be enumerated
/// alongside the application's windows.
/// </summary>
public sealed class PopupRegistry : IDisposable
{
    private readonly IDisposable _popupSubscription;
    /// <summary>
    /// Weak references keep closed or discarded popups collectable; stale entries are removed on
    /// enumeration.
    /// </summary>
    private readonly List<WeakReference<Popup>> _popups = new();

    public PopupRegistry()
    {
        _popupSubscription = Popup.IsOpenProperty.Changed.AddClassHandler<Popup>(
            (popup, _) => OnIsOpenChanged(popup));
    }

    /// <summary>Seeds from a connect-time tree scan so popups open at connect are tracked.</summary>
    public void Seed(IEnumerable<Visual> roots)
    {
        foreach (var root in roots)
        {
            SeedFrom(root);
        }
    }

    /// <summary>
    /// Owning top-level of each registered open popup, without duplicates.
    /// Prunes entries whose popup closed or is gone.
    /// </summary>
    public IReadOnlyList<TopLevel> OpenPopupTopLevels()
    {
        var open = new List<WeakReference<Popup>>(_popups.Count);
        var topLevels = new List<TopLevel>();
        foreach (var reference in _popups)
        {
            // Dead or closed entries are dropped here, which is the only place the list shrinks.
            if (reference.TryGetTarget(out var popup) && popup.IsOpen)
            {
                open.Add(reference);
                if (popup.Child is { } content)
                {
                    // A child not in a TopLevel yet (attach race) skips to the
                    // next popup; the next enumeration picks it up.
                    var topLevel = TopLevel.GetTopLevel(content);
                    if (topLevel is not null && !topLevels.Contains(topLevel))
                    {
                        topLevels.Add(topLevel);
                    }
                }
            }
        }

        // The list is rebuilt from the survivors, so each call compacts it.
        _popups.Clear();
        _popups.AddRange(open);
        return topLevels;
    }

    public void Dispose() => _popupSubscription.Dispose();

    private void SeedFrom(Visual visual)
    {
        if (visual is Popup popup && popup.IsOpen)
        {
            // Only popups already open are seeded; later openings arrive through the IsOpen
            // handler.
            TrackIfNew(popup);
        }

        foreach (var child in visual.GetVisualChildren())
        {
            SeedFrom(child);
        }
    }

    private void OnIsOpenChanged(Popup popup)
    {
        // Closing is not handled here; closed popups fall out on the next enumeration.
        if (popup.IsOpen)
        {
            TrackIfNew(popup);
        }
    }

    private void TrackIfNew(Popup popup)
    {
        // Linear scan keeps one entry per popup when the seed and open-handler both see it.
        foreach (var reference in _popups)
        {
            if (reference.TryGetTarget(out var existing) && ReferenceEquals(existing, popup))
            {
                return;
            }
        }

        _popups.Add(new WeakReference<Popup>(popup));
    }
}
