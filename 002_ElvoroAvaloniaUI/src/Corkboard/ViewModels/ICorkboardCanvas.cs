using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.AvaloniaUI.Composition;

namespace Elvoro.AvaloniaUI.Corkboard.ViewModels;

/// <summary>
/// The corkboard viewmodel's view of its canvas: everything the viewmodel
/// asks of the drawing surface — placement-tool entry, arrangement, image
/// adding, connecting, selection, deletion, color picking, and
/// history-driven refresh. <see cref="CorkboardCanvas"/> is the
/// implementation: the viewmodel touches it only through this interface.
/// </summary>
internal interface ICorkboardCanvas
{
    /// <summary>
    /// Raised when the canvas's selection changes through point-canvas input
    /// (an empty-space click), so the viewmodel can mirror and notify.
    /// Selection made by the viewmodel itself goes through
    /// <see cref="SelectSnippet"/>, which raises no event.
    /// </summary>
    event Action SelectionChanged;

    /// <summary>Raised when the active placement tool changes.</summary>
    event Action PlacementToolChanged;

    /// <summary>
    /// The active tool; PlacementToolChanged fires when it changes.
    /// </summary>
    CorkboardPlacementTool PlacementTool { get; }

    void EnterPlaceMode();
    void EnterBackgroundPlaceMode(CorkboardBackgroundElementKind kind);
    /// <summary>
    /// Check before ArrangeSelection so commands can disable when the selection cannot take the
    /// action.
    /// </summary>
    bool CanArrange(CorkboardArrangeAction action);
    void ArrangeSelection(CorkboardArrangeAction action);
    Task PickAndAddImageAsync();
    Task AddImageFromAssetsAsync();
    void RecolorSelected(ItemColor color);
    /// <summary>
    /// Starts a connection from this snippet; BeginConnectMode starts one without a fixed source.
    /// </summary>
    void BeginConnect(Snippet snippet);
    void BeginConnectMode();
    void SelectAllSnippets();

    /// <summary>Selects a snippet (search/navigation).</summary>
    void SelectSnippet(Snippet snippet);

    IReadOnlyCollection<Snippet> SelectedSnippets { get; }
    /// <summary>
    /// Counts selected background elements, which are not snippets and so are absent from
    /// SelectedSnippets.
    /// </summary>
    int SelectedBackgroundCount { get; }
    void DeleteSelectedSnippets();
    void DeleteConnection(SnippetConnection connection);
    /// <summary>
    /// Redraws from the model after undo or redo changed it outside the canvas's own input.
    /// </summary>
    void RefreshAfterHistory();

    /// <summary>
    /// The platform's color picker: the chosen color when confirmed, or null
    /// when dismissed.
    /// </summary>
    Task<Avalonia.Media.Color?> PickColorAsync(string title, Avalonia.Media.Color initial);

    /// <summary>Whether this canvas is bound to <paramref name="viewModel"/>.</summary>
    bool IsBoundTo(CorkboardViewModel viewModel);
}
