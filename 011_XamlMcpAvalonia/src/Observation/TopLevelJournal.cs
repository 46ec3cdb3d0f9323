/*
 * Records window and popup lifecycle changes in a bounded versioned journal. Class handlers on
 * Popup.IsOpen and WindowBase.IsVisible turn each change into an entry. Readers poll
 * JournalVersion and then fetch the entries newer than a version they saw. Dispose removes both
 * handlers.
 */
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using XamlMcp.Agent.Hosting;
using XamlMcp.Avalonia.Nodes;

namespace XamlMcp.Avalonia.Observation;

public sealed class TopLevelJournal : IDisposable
{
    /// <summary>
    /// Entry cap handed to the versioned journal.
    /// </summary>
    private const int JournalCapacity = 256;

    private readonly VersionedJournal<TopLevelJournalEntry> _journal = new(JournalCapacity);
    private readonly IDisposable _popupSubscription;
    private readonly IDisposable _windowSubscription;

    public TopLevelJournal()
    {
        _popupSubscription = Popup.IsOpenProperty.Changed.AddClassHandler<Popup>(
            (popup, _) => OnIsOpenChanged(popup));
        _windowSubscription = Visual.IsVisibleProperty.Changed.AddClassHandler<WindowBase>(
            (window, _) => OnWindowVisibilityChanged(window));
    }

    public long JournalVersion => _journal.Version;

    public IReadOnlyList<TopLevelJournalEntry> JournalSince(long version)
    {
        // int.MaxValue lifts the per-call count limit, so every retained entry after the version
        // comes back; the second tuple value is dropped.
        var (entries, _) = _journal.Since(version, int.MaxValue);
        return entries;
    }

    public void Dispose()
    {
        _popupSubscription.Dispose();
        _windowSubscription.Dispose();
    }

    private void OnIsOpenChanged(Popup popup)
    {
        // Names the entry after the popup's child when it has one; a popup with no child falls
        // back to the popup itself.
        var content = popup.Child ?? (AvaloniaObject)popup;
        _journal.Record(new TopLevelJournalEntry(
            popup.IsOpen ? "popup-opened" : "popup-closed",
            content.GetType().Name,
            (content as StyledElement)?.Name));
    }

    private void OnWindowVisibilityChanged(WindowBase window)
    {
        // PopupRoot derives from WindowBase, so its visibility changes also reach this handler;
        // returning here stops a second entry for each popup open or close.
        if (window is PopupRoot)
        {
            return; // popup roots ride the popup journal
        }

        _journal.Record(new TopLevelJournalEntry(
            window.IsVisible ? "window-shown" : "window-hidden",
            window.GetType().Name,
            window.Name));
    }
}
