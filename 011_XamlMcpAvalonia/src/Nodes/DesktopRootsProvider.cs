using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.ApplicationLifetimes;

namespace XamlMcp.Avalonia.Nodes;

public sealed class DesktopRootsProvider : IRootsProvider
{
    private readonly PopupRegistry _popups;
    private readonly Func<IReadOnlyList<TopLevel>> _windowsSource;

    /// <param name="windowsSource">The open-window set; default reads the
    /// application's classic-desktop lifetime (empty before startup finished).</param>
    public DesktopRootsProvider(
        PopupRegistry popups,
        Func<IReadOnlyList<TopLevel>>? windowsSource = null)
    {
        _popups = popups;
        // Tests or hosts can inject the window set; otherwise the classic-desktop lifetime is read
        // on each call.
        _windowsSource = windowsSource ?? DefaultWindowsSource;
    }

    /// <summary>
    /// Windows from the source, then the owning top-levels of open popups
    /// that are not already listed.
    /// </summary>
    public IReadOnlyList<TopLevel> GetRoots()
    {
        var roots = _windowsSource();
        var popupRoots = _popups.OpenPopupTopLevels();
        if (popupRoots.Count == 0)
        {
            // With no open popups the window list is returned as is, without copying.
            return roots;
        }

        var combined = new List<TopLevel>(roots);
        foreach (var popupRoot in popupRoots)
        {
            // A popup can be owned by a listed window, so linear Contains prevents listing the
            // same top-level twice.
            if (!combined.Contains(popupRoot))
            {
                combined.Add(popupRoot);
            }
        }

        return combined;
    }

    private static IReadOnlyList<TopLevel> DefaultWindowsSource() =>
        (IReadOnlyList<TopLevel>?)(global::Avalonia.Application.Current?.ApplicationLifetime
            as IClassicDesktopStyleApplicationLifetime)?.Windows
        ?? Array.Empty<TopLevel>();
}
