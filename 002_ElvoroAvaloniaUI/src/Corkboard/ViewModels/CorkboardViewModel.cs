/*
 * Backs the Corkboard section by keeping the project's CorkboardManager projected into
 * CanvasState, a colour palette, search results and undo/redo lists, and by routing toolbar
 * commands to an attached ICorkboardCanvas. Edits run through the Corkboard's CommandManager. The
 * mutation subscription then calls OnProjectionMutation, which rebuilds every projection before
 * asking the canvas to reconcile its views. The canvas is set through AttachCanvas; canvas-bound
 * commands do nothing until one is attached. Generated property-change hooks keep search, the app
 * theme and the snippet theme in step. Teardown unhooks the theme, mutation and canvas events.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Commands.AppDomain.Board;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.AvaloniaUI.Corkboard.ViewModels;

/// <summary>
/// Corkboard: a lane-less canvas of snippets and background elements that sits
/// alongside Analytics and Workspace.
/// </summary>
public partial class CorkboardViewModel : NavigableSectionViewModel, ICanvasPaneViewModel, ICanvasPaneServices, IAmbientRendererSource, IHistoryViewModel, IDisposable
{
    /// <summary>
    /// Projection coverage: every aspect of a Corkboard change — snippets,
    /// background elements, connections and theme swaps.
    /// Selection is not a mutation; the canvas reports it separately.
    /// </summary>
    internal static readonly MutationInterest ProjectionInterest =
        new([new MutationClause(EntityKinds.Corkboard, ChangeAspects.Everything)]);

    /// <summary>
    /// Passed to AddCustomColorCommand together with each newly picked colour.
    /// </summary>
    private const int MaxCustomColors = 5;
    /// <summary>
    /// A null kind means no type filter, because RefreshSearchResults skips the kind check when
    /// SelectedSearchType.Kind is null; this shared instance is both the default selection and the
    /// first list entry.
    /// </summary>
    private static readonly CorkboardSearchTypeChoice AllSearchTypes = new(null, "All", "magnifying-glass");

    /// <summary>
    /// Disposed in Teardown, after which OnProjectionMutation no longer runs for this view model.
    /// </summary>
    private readonly IDisposable _projectionMutationSubscription;
    private readonly ProjectManager _project;
    private readonly IThemeService _themeService;

    /// <summary>
    /// Null until AttachCanvas runs, so every canvas-dependent member goes through ?. or an
    /// explicit null check.
    /// </summary>
    private ICorkboardCanvas? _canvas;

    [ObservableProperty]
    private SnippetConnection? _contextConnection;

    [ObservableProperty]
    private Snippet? _contextSnippet;

    [ObservableProperty]
    private CorkboardManager _corkboard;

    [ObservableProperty]
    private CorkboardSearchResult? _selectedSearchResult;

    [ObservableProperty]
    private ThemeDefinition _selectedAppTheme;

    /// <summary>
    /// Assigning through the property runs OnSelectedSnippetThemeChanged and executes a theme
    /// command; internal syncs write the field directly to avoid that.
    /// </summary>
    [ObservableProperty]
    private SnippetColorTheme? _selectedSnippetTheme;

    private readonly IStatusNotificationService? _statusNotifications;

    public IStatusNotificationService? StatusNotifications => _statusNotifications;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private CorkboardSearchTypeChoice _selectedSearchType = AllSearchTypes;

    public IReadOnlyList<CorkboardSearchTypeChoice> SearchTypeChoices { get; } =
    [
        AllSearchTypes,
        new(CorkboardSearchTargetKind.TextCard, "Cards", "note"),
        new(CorkboardSearchTargetKind.Image, "Images", "image"),
    ];

    public ObservableCollection<CorkboardSearchResult> SearchResults { get; } = new();

    public CorkboardCanvasState CanvasState { get; } = new();

    public ObservableCollection<ItemColor> PaletteColors { get; } = new();

    /// <summary>
    /// The very small MinScale lets the camera zoom far out on large boards; Fit gets its target
    /// from ComputeContentBounds, wired in the constructor.
    /// </summary>
    public Camera Camera { get; } = new() { MinScale = 0.001 };

    public CorkboardViewModel(
        ProjectManager project,
        SceneEditSession editSession,
        IThemeService themeService,
        ISettingsService settings,
        IMutationEvents mutationEvents,
        AmbientRenderer ambientRenderer,
        IStatusNotificationService? statusNotifications = null)
        : base(["Corkboard", "Workspace", "Library", "Map", "Analytics"], "Corkboard")
    {
        _project = project ?? throw new ArgumentNullException(nameof(project));
        // The backing field is assigned rather than the property, so OnCorkboardChanged does not
        // run mid-construction; the explicit Rebuild, RebuildPalette and NotifyHistoryChanged
        // calls below do its work instead.
        CorkboardManager corkboard = project.Corkboard;
        _corkboard = corkboard;
        Library = project.LibraryManager;
        _themeService = themeService ?? throw new ArgumentNullException(nameof(themeService));
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        MutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
        AmbientRenderer = ambientRenderer ?? throw new ArgumentNullException(nameof(ambientRenderer));
        EditSession = editSession ?? throw new ArgumentNullException(nameof(editSession));
        _statusNotifications = statusNotifications;
        // Written to the field so that building the view model executes no
        // SetCorkboardThemeCommand.
        _selectedSnippetTheme = corkboard.ActiveTheme;
        // Field assignment again, so construction does not call _themeService.Apply through
        // OnSelectedAppThemeChanged.
        _selectedAppTheme = _themeService.Current;
        _themeService.Changed += OnAppThemeChanged;
        Camera.FitBoundsProvider = ComputeContentBounds;
        CanvasState.Rebuild(corkboard);
        RebuildPalette();
        NotifyHistoryChanged();
        // Subscribes last, once every projection exists for the callback to rebuild.
        _projectionMutationSubscription = MutationEvents.Subscribe(ProjectionInterest, OnProjectionMutation);
    }

    /// <summary>The Analytics ambient renderer, shared so the overview can
    /// compute the Colour background from the same tag-weighted colours.</summary>
    public AmbientRenderer AmbientRenderer { get; }

    /// <summary>The shared settings service, for the panned-idle fade setting.</summary>
    public ISettingsService Settings { get; }

    /// <summary>The workspace's mutation-event source — the canvas watches the
    /// preferences aspect through it for live settings changes.</summary>
    public IMutationEvents MutationEvents { get; }

    /// <summary>
    /// Raised only in OnProjectionMutation, in step with ReconciliationCount.
    /// </summary>
    internal int MutationCallbackCount { get; private set; }

    internal int ReconciliationCount { get; private set; }

    /// <summary>The shared Edit-Analytics session: the scene editor and the
    /// Tag Peek dock both read it.</summary>
    public SceneEditSession EditSession { get; }

    public TagPeekSession Peek => EditSession.Peek;

    /// <summary>
    /// Observes a projection mutation. Coarse work only —
    /// rebuild the placements, re-sync the chrome, re-filter search, refresh
    /// history — then the canvas reconciles its placed views.
    /// </summary>
    private void OnProjectionMutation(ChangeSet cs)
    {
        MutationCallbackCount++;
        ReconciliationCount++;
        // Placements are rebuilt first so the canvas reconcile at the end sees the new state.
        CanvasState.Rebuild(Corkboard);
        // Goes through the field-writing sync so an undo or redo of a theme change does not
        // re-issue a theme command.
        SyncSelectedSnippetTheme(Corkboard.ActiveTheme);
        RebuildPalette();
        // Drops results for deleted snippets and clears a selected result that no longer exists.
        RefreshSearchResults();
        NotifyHistoryChanged();
        // HasNoSnippets is computed, so it has to be raised by hand here.
        OnPropertyChanged(nameof(HasNoSnippets));
        _canvas?.RefreshAfterHistory();
    }

    public string? ProjectRoot { get; set; }

    public override CommandManager CommandManager => Corkboard.CommandManager;

    public bool HasNoSnippets => Corkboard.GetAllSnippets().Count == 0;

    // MARK: - Placement gesture state

    public bool IsScenePlacementArmed => _canvas?.PlacementTool == CorkboardPlacementTool.Scene;
    public bool IsFramePlacementArmed => _canvas?.PlacementTool == CorkboardPlacementTool.Frame;
    public bool IsLabelPlacementArmed => _canvas?.PlacementTool == CorkboardPlacementTool.Label;
    /// <summary>
    /// Each Can* flag asks the canvas about one representative action and is false with no canvas;
    /// OnCanvasSelectionChanged re-raises them.
    /// </summary>
    public bool CanAlignSelection => _canvas?.CanArrange(CorkboardArrangeAction.AlignLeft) ?? false;
    public bool CanDistributeSelection => _canvas?.CanArrange(CorkboardArrangeAction.DistributeHorizontally) ?? false;
    public bool CanCenterSelectionInFrame => _canvas?.CanArrange(CorkboardArrangeAction.CenterInFrame) ?? false;

    // MARK: - Chrome lists

    public IReadOnlyList<SnippetColorTheme> SnippetThemes => SnippetColorTheme.BuiltIn;
    public IReadOnlyList<ThemeDefinition> AppThemes => _themeService.Available;

    /// <summary>
    /// Reads through CommandManager, which follows whichever Corkboard is current.
    /// </summary>
    public IReadOnlyList<string> UndoHistory => CommandManager.UndoHistory;
    public IReadOnlyList<string> RedoHistory => CommandManager.RedoHistory;

    internal IReadOnlyList<ImageAsset> AvailableAssets => Library.GetAllAssets();

    /// <summary>
    /// The Library subsystem, resolved from the shared project — the seam the
    /// imported-asset promotion uses to register Corkboard-imported images
    /// (UI-owned, see RegisterImportedAsset).
    /// </summary>
    internal LibraryManager Library { get; }

    /// <summary>
    /// Injected by the shell: runs after an imported asset has been linked in,
    /// so an open Library view refreshes. Optional — Corkboard still imports
    /// without it; the asset simply appears in the Library on its next load.
    /// </summary>
    internal Action? AssetsChanged { get; set; }

    public void Dispose() => Teardown();

    public override void Teardown()
    {
        _themeService.Changed -= OnAppThemeChanged;
        _projectionMutationSubscription.Dispose();

        // The old canvas handlers are removed, but _canvas itself is kept.
        if (_canvas is not null)
        {
            _canvas.SelectionChanged -= OnCanvasSelectionChanged;
            _canvas.PlacementToolChanged -= OnCanvasPlacementToolChanged;
        }
    }

    internal void AttachCanvas(ICorkboardCanvas canvas)
    {
        // Re-attaching the same canvas only re-raises state; subscribing again would double every
        // event.
        if (ReferenceEquals(_canvas, canvas))
        {
            NotifyCanvasInteractionState();
            return;
        }

        // Unhooks the previous canvas so its selection and tool events stop driving this view
        // model.
        if (_canvas is not null)
        {
            _canvas.SelectionChanged -= OnCanvasSelectionChanged;
            _canvas.PlacementToolChanged -= OnCanvasPlacementToolChanged;
        }

        _canvas = canvas;
        _canvas.SelectionChanged += OnCanvasSelectionChanged;
        _canvas.PlacementToolChanged += OnCanvasPlacementToolChanged;
        // Raises the tool and selection flags so bindings reflect the newly attached canvas.
        NotifyCanvasInteractionState();
    }

    /// <summary>
    /// Refreshes the history lists and re-evaluates the Undo and Redo CanExecute state.
    /// </summary>
    protected override void OnHistoryChanged()
    {
        OnPropertyChanged(nameof(UndoHistory));
        OnPropertyChanged(nameof(RedoHistory));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Writes the field and raises the change itself, which updates bindings without running
    /// OnSelectedSnippetThemeChanged. That hook would otherwise record a second theme command for a
    /// change already applied.
    /// </summary>
    private void SyncSelectedSnippetTheme(SnippetColorTheme value)
    {
        _selectedSnippetTheme = value;
        OnPropertyChanged(nameof(SelectedSnippetTheme));
    }

    protected override string GetOwnSectionName() => "Corkboard";

    // MARK: - Commands

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo() => CommandManager.Undo();

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo() => CommandManager.Redo();

    /// <summary>
    /// Only arms the canvas placement mode; the canvas reports the tool change back through
    /// PlacementToolChanged.
    /// </summary>
    [RelayCommand]
    private void AddScene() => _canvas?.EnterPlaceMode();

    [RelayCommand]
    private void AddFrame() => _canvas?.EnterBackgroundPlaceMode(CorkboardBackgroundElementKind.Frame);

    [RelayCommand]
    private void AddLabel() => _canvas?.EnterBackgroundPlaceMode(CorkboardBackgroundElementKind.Label);

    /// <summary>
    /// Each alignment and distribution command funnels into Arrange with its own action.
    /// </summary>
    [RelayCommand]
    private void AlignLeft() => Arrange(CorkboardArrangeAction.AlignLeft);

    [RelayCommand]
    private void AlignHorizontalCenter() => Arrange(CorkboardArrangeAction.AlignHorizontalCenter);

    [RelayCommand]
    private void AlignRight() => Arrange(CorkboardArrangeAction.AlignRight);

    [RelayCommand]
    private void AlignTop() => Arrange(CorkboardArrangeAction.AlignTop);

    [RelayCommand]
    private void AlignVerticalCenter() => Arrange(CorkboardArrangeAction.AlignVerticalCenter);

    [RelayCommand]
    private void AlignBottom() => Arrange(CorkboardArrangeAction.AlignBottom);

    [RelayCommand]
    private void DistributeHorizontally() => Arrange(CorkboardArrangeAction.DistributeHorizontally);

    [RelayCommand]
    private void DistributeVertically() => Arrange(CorkboardArrangeAction.DistributeVertically);

    [RelayCommand]
    private void CenterSelectionInFrame() => Arrange(CorkboardArrangeAction.CenterInFrame);

    [RelayCommand]
    private async Task AddImageFromFile()
    {
        // Without a canvas there is no picker, so the command does nothing.
        if (_canvas is not null)
            await _canvas.PickAndAddImageAsync();
    }

    [RelayCommand]
    private async Task AddImageFromAssets()
    {
        if (_canvas is not null)
            await _canvas.AddImageFromAssetsAsync();
    }

    /// <summary>
    /// Registers an imported image as a Library asset through the injected
    /// registrar, then notifies listeners when the Library holds it.
    /// </summary>
    /// <returns>True when the registry holds the record after the call.</returns>
    internal bool RegisterImportedAsset(ImageAsset asset)
    {
        // The registrar's bool result is not used; success is judged by whether Library.Assets
        // holds the id afterwards. With no registrar and the asset absent, the method returns
        // false and AssetsChanged is not raised.
        RegisterAsset?.Invoke(asset);
        bool registered = Library.Assets.Contains(asset.Id.Value);
        if (registered)
            AssetsChanged?.Invoke();

        return registered;
    }

    internal Func<ImageAsset, bool>? RegisterAsset { get; set; }

    [RelayCommand]
    private void Recolor(ItemColor color) => _canvas?.RecolorSelected(color);

    [RelayCommand]
    private async Task AddCustomColor()
    {
        if (_canvas is null)
            return;
        // The canvas is captured before the await, so the re-check and recolour below target the
        // canvas that opened the dialog even if AttachCanvas swaps _canvas meanwhile.
        ICorkboardCanvas dispatchCanvas = _canvas;

        Avalonia.Media.Color? picked = await dispatchCanvas.PickColorAsync(
            "Custom Color", Avalonia.Media.Colors.SteelBlue);
        // A cancelled picker yields null and ends the command.
        if (picked is not { } c)
            return;

        // The dialog awaits a user action; the window (and its project) may
        // have closed meanwhile — re-check that this canvas is still bound
        // to this view model before touching its Corkboard.
        if (!dispatchCanvas.IsBoundTo(this))
            return;

        var color = MakeItemColor(c);
        // Running through CommandManager makes the addition undoable and triggers the mutation
        // that rebuilds PaletteColors.
        CommandManager.Execute(new AddCustomColorCommand(Corkboard, color, MaxCustomColors));
        // Applies the new colour at once to whatever the canvas has selected.
        dispatchCanvas.RecolorSelected(color);
    }

    [RelayCommand]
    private void Connect()
    {
        // Needs a context snippet; without one nothing happens.
        Snippet? snippet = ContextSnippet;
        if (snippet is null)
            return;

        _canvas?.BeginConnect(snippet);
    }

    [RelayCommand]
    private void StartConnect() => _canvas?.BeginConnectMode();

    [RelayCommand]
    private void SelectAll() => _canvas?.SelectAllSnippets();

    [RelayCommand]
    private void FindNext()
    {
        // Refreshes first so the step works on the board's current snippets.
        RefreshSearchResults();
        if (SearchResults.Count == 0)
            return;

        // Wraps around. Because the index starts at -1, the first call picks 0; with three
        // results, successive calls visit 0, 1, 2, 0.
        _searchMatchIndex = (_searchMatchIndex + 1) % SearchResults.Count;
        RevealSearchResult(SearchResults[_searchMatchIndex]);
    }

    private int _searchMatchIndex = -1;

    private void RefreshSearchResults()
    {
        // The query is trimmed, so a blank or whitespace-only query yields no results.
        string query = SearchQuery.Trim();
        var results = new List<CorkboardSearchResult>();
        if (query.Length > 0)
        {
            foreach (var snippet in Corkboard.GetAllSnippets())
            {
                var kind = snippet.IsImage ? CorkboardSearchTargetKind.Image : CorkboardSearchTargetKind.TextCard;
                if (SelectedSearchType.Kind is { } selected && kind != selected)
                    continue;

                // Images match on their display label and cards on trimmed text, using a
                // case-insensitive substring test.
                string value = snippet.IsImage ? snippet.Image.DisplayLabel : snippet.Text.Trim();
                if (value.Contains(query, StringComparison.OrdinalIgnoreCase))
                    results.Add(CorkboardSearchResult.Create(snippet, kind, value));
            }
        }

        // SearchResults is get-only, so it is updated in place and bindings keep the same
        // collection instance.
        SearchResults.SyncInPlace(results);
        if (SelectedSearchResult is not null && !SearchResults.Contains(SelectedSearchResult))
            SelectedSearchResult = null;
    }

    private void RevealSearchResult(CorkboardSearchResult result)
    {
        // Realigns the index so FindNext continues from a result picked in the list; it is -1 when
        // the result is not listed.
        _searchMatchIndex = SearchResults.IndexOf(result);
        _canvas?.SelectSnippet(result.Snippet);
        CenterOn(result.Snippet);
    }

    [RelayCommand]
    private void DeleteSnippet()
    {
        // Counted before the delete runs, while the selection still holds the items: one item
        // gives "Deleted item" and three give "Deleted 3 items".
        int itemCount = (_canvas?.SelectedSnippets.Count ?? 0) + (_canvas?.SelectedBackgroundCount ?? 0);
        string itemLabel = itemCount == 1 ? "Deleted item" : $"Deleted {itemCount} items";
        // The undo sequence is snapshotted so the check below can see whether the delete recorded
        // a command.
        long? before = CommandManager.NextUndoSequence;
        _canvas?.DeleteSelectedSnippets();

        // Offer undo only when the delete actually executed and recorded a
        // command.
        if (CommandManager.NextUndoSequence == before)
            return;

        DeleteUndoToast.Show(_statusNotifications, CommandManager, itemLabel, () => { });
    }

    [RelayCommand]
    private void RemoveConnection()
    {
        SnippetConnection? connection = ContextConnection;
        if (connection is null)
            return;

        // Same snapshot-and-compare as DeleteSnippet, so the toast appears only when a command was
        // recorded.
        long? before = CommandManager.NextUndoSequence;
        _canvas?.DeleteConnection(connection);
        if (CommandManager.NextUndoSequence == before)
            return;

        DeleteUndoToast.Show(_statusNotifications, CommandManager, "Removed connection", () => { });
    }

    private void Arrange(CorkboardArrangeAction action) => _canvas?.ArrangeSelection(action);

    // MARK: - Canvas interaction feedback

    private void OnCanvasSelectionChanged()
    {
        OnPropertyChanged(nameof(CanAlignSelection));
        OnPropertyChanged(nameof(CanDistributeSelection));
        OnPropertyChanged(nameof(CanCenterSelectionInFrame));
    }

    private void OnCanvasPlacementToolChanged()
    {
        OnPropertyChanged(nameof(IsScenePlacementArmed));
        OnPropertyChanged(nameof(IsFramePlacementArmed));
        OnPropertyChanged(nameof(IsLabelPlacementArmed));
    }

    private void NotifyCanvasInteractionState()
    {
        OnCanvasSelectionChanged();
        OnCanvasPlacementToolChanged();
    }

    // MARK: - Palette and visible bounds

    private void RebuildPalette()
    {
        // The active theme is resolved by name to its built-in instance, so SelectedSnippetTheme
        // refers to an entry of SnippetThemes; the sync executes no command.
        var theme = SnippetColorTheme.FindByName(Corkboard.ActiveTheme.Name);
        if (!ReferenceEquals(SelectedSnippetTheme, theme))
            SyncSelectedSnippetTheme(theme);

        // Theme colours come first, then custom colours; eight theme colours plus two custom ones
        // give ten entries with the customs last.
        var colors = new List<ItemColor>(theme.Palette.Count + Corkboard.CustomColors.Count);
        colors.AddRange(theme.Palette);
        colors.AddRange(Corkboard.CustomColors);
        PaletteColors.SyncInPlace(colors);
    }

    /// <summary>
    /// Bounding union of every snippet's and background element's frame — the
    /// content the Fit bounds resolve to. Null when the canvas holds nothing.
    /// </summary>
    private Avalonia.Rect? ComputeContentBounds()
    {
        // The cast lets snippets and background elements share a single loop over their bounds.
        var all = Corkboard.GetAllSnippets().Cast<CorkboardItem>()
            .Concat(Corkboard.BackgroundElements);
        bool any = false;
        // The extreme sentinels lose to any real edge; the any flag stops an empty board from
        // turning them into a rectangle.
        int left = int.MaxValue, top = int.MaxValue, right = int.MinValue, bottom = int.MinValue;
        foreach (var snippet in all)
        {
            any = true;
            Elvoro.VisualCore.Geometry.Rect r = snippet.Bounds;
            if (r.Left < left) left = r.Left;
            if (r.Top < top) top = r.Top;
            if (r.Right > right) right = r.Right;
            if (r.Bottom > bottom) bottom = r.Bottom;
        }

        // Items spanning (10,20)-(110,70) and (50,0)-(200,40) give left 10, top 0, right 200 and
        // bottom 70, so Rect(10, 0, 190, 70).
        return any ? new Avalonia.Rect(left, top, right - left, bottom - top) : null;
    }

    private void CenterOn(Snippet snippet)
    {
        Avalonia.Size v = Camera.ViewportSize;
        // With a zero-sized viewport there is no centre to aim at, so the camera is left alone.
        if (v.Width <= 0 || v.Height <= 0)
            return;

        Elvoro.VisualCore.Geometry.Rect r = snippet.Bounds;
        double centerX = (r.Left + r.Right) / 2.0;
        double centerY = (r.Top + r.Bottom) / 2.0;
        // Puts the snippet centre at the viewport centre under screen = world × Scale + Offset.
        // With an 800-wide viewport, centre x 500 and scale 0.5, OffsetX is 400 − 250 = 150.
        Camera.OffsetX = v.Width / 2.0 - centerX * Camera.Scale;
        Camera.OffsetY = v.Height / 2.0 - centerY * Camera.Scale;
    }

    private void OnAppThemeChanged()
    {
        // Only a different instance is assigned, and that assignment runs
        // OnSelectedAppThemeChanged and Apply.
        if (!ReferenceEquals(SelectedAppTheme, _themeService.Current))
            SelectedAppTheme = _themeService.Current;
    }

    /// <summary>
    /// Each channel gains 40, clamped at 255: SteelBlue (70,130,180) gives a background of
    /// (110,170,220), and a channel of 230 becomes 255.
    /// </summary>
    private static ItemColor MakeItemColor(Avalonia.Media.Color c)
    {
        // Derive a background slightly lighter than the foreground — the
        // same shape as the built-in book colours.
        var bg = Avalonia.Media.Color.FromRgb(
            (byte)Math.Min(255, c.R + 40),
            (byte)Math.Min(255, c.G + 40),
            (byte)Math.Min(255, c.B + 40));
        return new ItemColor(c.ToRgbHex(), bg.ToRgbHex());
    }

    // MARK: - Property change hooks

    partial void OnCorkboardChanged(CorkboardManager value)
    {
        // Rebuilds the same projections the constructor builds, this time for the new manager.
        CanvasState.Rebuild(value);
        SyncSelectedSnippetTheme(value.ActiveTheme);
        RebuildPalette();
        NotifyHistoryChanged();
    }

    partial void OnSearchQueryChanged(string value)
    {
        // Resetting the index makes the next FindNext start at the first result of the new query.
        _searchMatchIndex = -1;
        RefreshSearchResults();
    }

    partial void OnSelectedSearchTypeChanged(CorkboardSearchTypeChoice value)
    {
        _searchMatchIndex = -1;
        RefreshSearchResults();
    }

    partial void OnSelectedSearchResultChanged(CorkboardSearchResult? value)
    {
        // Picking a result selects and centres it; clearing the selection does nothing.
        if (value is not null)
            RevealSearchResult(value);
    }

    /// <summary>
    /// Applies the choice app-wide; the service's Changed event then reaches OnAppThemeChanged,
    /// whose reference check ends the round trip.
    /// </summary>
    partial void OnSelectedAppThemeChanged(ThemeDefinition value) => _themeService.Apply(value);

    [TeardownEchoSafe]
    partial void OnSelectedSnippetThemeChanged(SnippetColorTheme? value)
    {
        if (value is null)
            return;

        // Runs as a command so the change is undoable; the resulting mutation syncs the field
        // directly and does not re-enter this hook.
        CommandManager.Execute(new SetCorkboardThemeCommand(Corkboard, value));
    }
}
