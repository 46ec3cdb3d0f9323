using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AvaloniaUI.Canvas;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Usage;

/// <summary>
/// The metrics dock's word-count trend pane. It owns its own pane-local <see cref="Camera"/> and its <see cref="WordCountTrend"/> stash, so the renderer draws from pane state.
/// </summary>
public sealed partial class WordCountTrendPaneViewModel : ObservableObject, ICanvasPaneViewModel
{
    /// <summary>
    /// This pane keeps its own camera, so zooming it does not move any other pane's view.
    /// </summary>
    public Camera Camera { get; } = new();

    [ObservableProperty]
    private IReadOnlyList<WordCountTrendPoint> _wordCountTrend = [];
}
