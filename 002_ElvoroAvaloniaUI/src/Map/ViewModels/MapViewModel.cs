using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Commands.AppDomain.Map;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Map.ViewModels;

/// <summary>
/// The Map section: the project's map images with their placed locations, and the story played
/// over them — at each located step of the chosen timeline the characters and items sit at the
/// location their beat names. The view (<see cref="IMapCanvas"/>) draws what this model holds;
/// edits run through the map's own history.
/// </summary>
public partial class MapViewModel : NavigableSectionViewModel, ICanvasPaneViewModel, ICanvasPaneServices, IAmbientRendererSource, IHistoryViewModel, IDisposable
{
    /// <summary>
    /// What the map reads: its own maps and points, and everything the story projection is built
    /// from (scenes, focuses, connections, timelines, tags, outcomes and assets).
    /// </summary>
    internal static readonly MutationInterest ProjectionInterest = new(
        EntityKinds.Map | EntityKinds.Workspace | EntityKinds.Scene | EntityKinds.Focus | EntityKinds.Connection
        | EntityKinds.Timeline | EntityKinds.Library | EntityKinds.Tag | EntityKinds.Asset | EntityKinds.Project,
        ChangeAspects.Everything);

    private readonly ProjectManager _project;
    private readonly IThemeService _themeService;
    private readonly IDisposable _projectionSubscription;

    private IMapCanvas? _canvas;
    private bool _isActive;
    private bool _isDirty;
    private bool _refreshPosted;
    private bool _tornDown;
    private bool _fitPending = true;

    [ObservableProperty]
    private MapImage? _selectedMap;

    [ObservableProperty]
    private string _renameText = string.Empty;

    [ObservableProperty]
    private PlaceLocationChoice? _locationToPlace;

    [ObservableProperty]
    private bool _isLegendExpanded;

    [ObservableProperty]
    private bool _isElsewhereExpanded = true;

    public MapViewModel(
        ProjectManager project,
        SceneEditSession editSession,
        IThemeService themeService,
        IMutationEvents mutationEvents,
        ISettingsService settings,
        AmbientRenderer ambientRenderer,
        IStatusNotificationService? statusNotifications = null)
        : base(["Map", "Workspace", "Library", "Corkboard", "Analytics"], "Map")
    {
        _project = project ?? throw new ArgumentNullException(nameof(project));
        EditSession = editSession ?? throw new ArgumentNullException(nameof(editSession));
        _themeService = themeService ?? throw new ArgumentNullException(nameof(themeService));
        MutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        AmbientRenderer = ambientRenderer ?? throw new ArgumentNullException(nameof(ambientRenderer));
        StatusNotifications = statusNotifications;

        _themeService.Changed += OnAppThemeChanged;
        _timelineChooser = BuildTimelineChooser();
        RefreshAll();
        NotifyHistoryChanged();
        // Subscribed last, once every piece of state a mutation rebuilds exists.
        _projectionSubscription = MutationEvents.Subscribe(ProjectionInterest, OnProjectionMutation);
    }

    // MARK: - Services

    /// <summary>The project's maps and location points.</summary>
    public MapManager Map => _project.Map;

    /// <summary>The Library the map reads tag names, colours, types and assets from.</summary>
    public LibraryManager Definitions => _project.LibraryManager;

    /// <summary>The map canvas camera; the map can be zoomed far out to frame a large image.</summary>
    public Camera Camera { get; } = new() { MinScale = 0.02 };

    public ISettingsService Settings { get; }

    public IMutationEvents MutationEvents { get; }

    public AmbientRenderer AmbientRenderer { get; }

    /// <summary>The shared scene-edit session; the map opens Tag Peek through it.</summary>
    public SceneEditSession EditSession { get; }

    public IStatusNotificationService? StatusNotifications { get; }

    /// <summary>The open project's folder, where imported map images are copied.</summary>
    public string? ProjectRoot { get; set; }

    public override CommandManager CommandManager => Map.CommandManager;

    public IReadOnlyList<string> UndoHistory => CommandManager.UndoHistory;

    public IReadOnlyList<string> RedoHistory => CommandManager.RedoHistory;

    /// <summary>Images already imported into the project, for "From Assets…".</summary>
    public IReadOnlyList<ImageAsset> AvailableAssets => Definitions.GetAllAssets();

    /// <summary>Injected by the shell: runs after an imported image was registered, so an open Library refreshes.</summary>
    internal Action? AssetsChanged { get; set; }

    /// <summary>Injected by the shell: registers an imported image as a Library asset.</summary>
    internal Func<ImageAsset, bool>? RegisterAsset { get; set; }

    protected override string GetOwnSectionName() => "Map";

    // MARK: - Maps

    /// <summary>The project's maps in their stored order.</summary>
    public ObservableCollection<MapImage> Maps { get; } = [];

    /// <summary>The map shown on the canvas (the ribbon's selected map).</summary>
    public MapImage? ActiveMap
    {
        get => SelectedMap;
        set => SelectedMap = value;
    }

    public bool HasSelectedMap => SelectedMap is not null;

    public bool HasActiveMap => SelectedMap is not null;

    /// <summary>The legend explains the map's markers, so it shows only over a map.</summary>
    public bool ShowLegend => HasActiveMap;

    partial void OnSelectedMapChanged(MapImage? value)
    {
        RenameText = value?.Name ?? string.Empty;
        OnPropertyChanged(nameof(ActiveMap));
        OnPropertyChanged(nameof(HasSelectedMap));
        OnPropertyChanged(nameof(HasActiveMap));
        OnPropertyChanged(nameof(ShowLegend));
        // A pending placement belongs to the map it was armed on.
        LocationToPlace = null;
        RebuildLocationChoices();
        RebuildStepState();
        OnPropertyChanged(nameof(HasNoTrackedAppearances));
        PushView();
        _fitPending = true;
        FitIfPending();
    }

    partial void OnLocationToPlaceChanged(PlaceLocationChoice? value)
    {
        if (value is not null && HasActiveMap) _canvas?.BeginPlace(value.Tag.Id);
    }

    /// <summary>The location waiting to be placed; the canvas clears it when the placement ends.</summary>
    public PlaceLocationChoice? PlaceLocation
    {
        get => LocationToPlace;
        set => LocationToPlace = value;
    }

    private void RefreshMaps()
    {
        var maps = Map.GetAllMaps();
        if (!Maps.SequenceEqual(maps))
        {
            Maps.Clear();
            foreach (var map in maps) Maps.Add(map);
        }

        // The selection survives by id; a removed map hands over to the first one left.
        var selectedId = SelectedMap?.Id;
        var selected = selectedId is { } id ? maps.FirstOrDefault(map => map.Id == id) : null;
        selected ??= maps.FirstOrDefault();
        if (!ReferenceEquals(selected, SelectedMap))
            SelectedMap = selected;
        else if (selected is not null && RenameText != selected.Name)
            RenameText = selected.Name;
    }

    private string UniqueMapName(string baseName)
    {
        var names = Map.GetAllMaps().Select(map => map.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!names.Contains(baseName)) return baseName;
        for (var index = 2; ; index++)
        {
            var candidate = $"{baseName} {index}";
            if (!names.Contains(candidate)) return candidate;
        }
    }

    /// <summary>Adds a map showing <paramref name="asset"/> and makes it the active map.</summary>
    public void AddMapImage(ImageAsset asset, string name)
    {
        ArgumentNullException.ThrowIfNull(asset);
        if (!EnsureAssetRegistered(asset)) return;
        var map = new MapImage(UniqueMapName(string.IsNullOrWhiteSpace(name) ? "Map" : name.Trim()), asset);
        if (Execute(new MapImageAddCommand(() => Map, [map])))
            SelectMap(map.Id);
    }

    /// <summary>Gives the active map a new backdrop image, keeping its name and placed locations.</summary>
    public void ChangeMapImage(ImageAsset asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        if (SelectedMap is not { } map || !EnsureAssetRegistered(asset)) return;
        Execute(new MapImageSetImageCommand(() => Map, id => Definitions.ResolveAsset(id), map.Id.Value, asset.Id));
        // The image may keep its object while its picture changes, so the view is pushed either way.
        PushView();
        _fitPending = true;
        FitIfPending();
    }

    /// <summary>
    /// Makes sure the Library holds <paramref name="asset"/> before a map refers to it; an
    /// imported file is registered through the shell's registrar.
    /// </summary>
    private bool EnsureAssetRegistered(ImageAsset asset)
    {
        if (Definitions.Assets.Contains(asset.Id.Value)) return true;
        RegisterAsset?.Invoke(asset);
        var registered = Definitions.Assets.Contains(asset.Id.Value);
        if (registered)
            AssetsChanged?.Invoke();
        else
            StatusNotifications?.Warn("The image could not be added to the project's assets.");
        return registered;
    }

    private void SelectMap(MapImageId id)
    {
        RefreshMaps();
        if (Maps.FirstOrDefault(map => map.Id == id) is { } map) SelectedMap = map;
    }

    private bool Execute(Command command)
    {
        var result = CommandManager.Execute(command);
        if (!result.Success && result.Error is { } error && error.Type != Core.Support.Enums.CommandErrorType.NoOp)
            StatusNotifications?.Warn(error.Message);
        NotifyHistoryChanged();
        return result.Success;
    }

    // MARK: - Canvas

    internal void AttachCanvas(IMapCanvas canvas)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        _canvas = canvas;
        if (_isDirty) RefreshAll();
        PushView();
        _fitPending = true;
        FitIfPending();
    }

    internal void DetachCanvas(IMapCanvas canvas)
    {
        if (!ReferenceEquals(_canvas, canvas)) return;
        StopAutoplay();
        _canvas = null;
    }

    /// <summary>Any running tween is stopped first: the pushed state replaces the step it animated.</summary>
    private void PushView()
    {
        if (_canvas is null) return;
        _canvas.ClearTween();
        _canvas.PushView();
    }

    /// <summary>
    /// Frames the map once the canvas has a size; posted so a just-attached canvas has been laid
    /// out first.
    /// </summary>
    private void FitIfPending()
    {
        if (!_fitPending || _canvas is null || !HasActiveMap) return;
        _fitPending = false;
        var canvas = _canvas;
        Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(_canvas, canvas)) canvas.FitToImage();
        }, DispatcherPriority.Background);
    }

    // MARK: - Lifecycle

    public override void OnActivated()
    {
        _isActive = true;
        if (_isDirty) RefreshAll();
    }

    public override void OnDeactivated()
    {
        _isActive = false;
        StopAutoplay();
    }

    /// <summary>The active book changed: the story is rebuilt from the new workspace, from its first step.</summary>
    public void SwitchWorkspace()
    {
        StopAutoplay();
        _selectedTimeline = null;
        _selectedTimelineId = null;
        CurrentStep = 0;
        TimelineChooser = BuildTimelineChooser();
        RefreshAll();
    }

    public void Dispose() => Teardown();

    public override void Teardown()
    {
        if (_tornDown) return;
        _tornDown = true;
        StopAutoplay();
        _themeService.Changed -= OnAppThemeChanged;
        _projectionSubscription.Dispose();
        _canvas = null;
    }

    private void OnAppThemeChanged() => PushView();

    /// <summary>
    /// A change the map reads. Map edits refresh at once (the canvas shows the edit); story edits
    /// while the section is shown are gathered into one refresh, and while it is hidden wait for
    /// the next activation.
    /// </summary>
    private void OnProjectionMutation(ChangeSet changes)
    {
        if (_tornDown) return;
        NotifyHistoryChanged();
        var touchesMap = changes.Clauses.Any(clause => (clause.Entities & EntityKinds.Map) != 0);
        if (touchesMap)
        {
            RefreshAll();
            return;
        }

        _isDirty = true;
        if (!_isActive && _canvas is null) return;
        if (_refreshPosted) return;
        _refreshPosted = true;
        Dispatcher.UIThread.Post(() =>
        {
            _refreshPosted = false;
            if (!_tornDown && _isDirty) RefreshAll();
        }, DispatcherPriority.Background);
    }

    /// <summary>Rebuilds everything the map shows from the project as it is now.</summary>
    private void RefreshAll()
    {
        _isDirty = false;
        RefreshMaps();
        RebuildLocationChoices();
        RebuildTypeFilters();
        RebuildTrackableTags();
        RebuildTimeline(keepStep: true);
        TimelineChooser.ReconcileFromProject();
        IsTimelineChooserVisible = _project.WorkspaceManager.HasChoiceFocuses();
        PushView();
    }

    protected override void OnHistoryChanged()
    {
        OnPropertyChanged(nameof(UndoHistory));
        OnPropertyChanged(nameof(RedoHistory));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    // MARK: - Commands

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        CommandManager.Undo();
        NotifyHistoryChanged();
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        CommandManager.Redo();
        NotifyHistoryChanged();
    }

    [RelayCommand]
    private void PreviousMap() => StepMap(-1);

    [RelayCommand]
    private void NextMap() => StepMap(1);

    private void StepMap(int delta)
    {
        if (Maps.Count == 0) return;
        var index = SelectedMap is null ? 0 : Maps.IndexOf(SelectedMap);
        // Wraps around, so Next on the last map comes back to the first.
        SelectedMap = Maps[((index + delta) % Maps.Count + Maps.Count) % Maps.Count];
    }

    [RelayCommand]
    private void RenameMap()
    {
        if (SelectedMap is not { } map) return;
        var name = RenameText.Trim();
        if (name.Length == 0 || name == map.Name) return;
        Execute(new MapImageRenameCommand(() => Map, map.Id.Value, name));
        // Renaming keeps the object, so the combo box is told its text changed by re-adding it.
        var index = Maps.IndexOf(map);
        if (index >= 0)
        {
            Maps[index] = map;
            SelectedMap = map;
        }
    }

    [RelayCommand]
    private void AddBlankMap()
    {
        var map = new MapImage(UniqueMapName("Map"));
        if (Execute(new MapImageAddCommand(() => Map, [map])))
            SelectMap(map.Id);
    }

    [RelayCommand]
    private async Task AddMapFromFile()
    {
        if (_canvas is not null) await _canvas.PickAndAddMapImageAsync();
    }

    [RelayCommand]
    private async Task AddMapFromAssets()
    {
        if (_canvas is not null) await _canvas.AddMapImageFromAssetsAsync();
    }

    [RelayCommand]
    private async Task ChangeMapImageFromFile()
    {
        if (_canvas is not null && HasActiveMap) await _canvas.PickAndChangeMapImageAsync();
    }

    [RelayCommand]
    private async Task ChangeMapImageFromAssets()
    {
        if (_canvas is not null && HasActiveMap) await _canvas.ChangeMapImageFromAssetsAsync();
    }

    [RelayCommand]
    private void DeleteMap()
    {
        if (SelectedMap is not { } map) return;
        var index = Maps.IndexOf(map);
        if (!Execute(new MapImageRemoveCommand(() => Map, [map.Id]))) return;
        RefreshMaps();
        // The neighbour that took the deleted map's place becomes active.
        if (Maps.Count > 0) SelectedMap = Maps[Math.Clamp(index, 0, Maps.Count - 1)];
    }

    [RelayCommand]
    private void FitMap() => _canvas?.FitToImage();
}
