using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Trait;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Library.ViewModels.ViewState;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Media.Phosphor;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Commands.AppDomain.Library.Tags.Glyph;
using Elvoro.Commands.AppDomain.Library.Tags.Recolor;
using Elvoro.Commands.AppDomain.Library.Tags.Registry;
using Elvoro.Commands.AppDomain.Library.Tags.Rename;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Nodes;

/// <summary>
/// Editor view model for a single <see cref="TagType"/> registered in the global tag library.
/// Provides the trait-editing surface of the type's default folder, including the whitelist toggles
/// that gate which <see cref="TraitKey"/>s the editor's default folder is allowed to contain.
/// </summary>
public partial class TagTypeEditorViewModel : DockedEditorViewModelBase, ICommittable, ITraitTreeHost, IReorderTarget, IEditorViewStateOwner
{
    /// <summary>The canonical Regular-weight sentinel — stored as a blank Phosphor weight.</summary>
    private const string DefaultWeight = "Regular";

    private readonly LibraryViewModel _library;
    private readonly TagFolder _rootFolder;
    private readonly TraitTreeReorderController _traitReorder;
    private readonly TagType _type;

    /// <summary>Sentinel-aware weight selection (blank = Regular = default).</summary>
    private readonly GuardedSelection<string> _iconWeightSelection;

    [ObservableProperty]
    private string _colorHex;

    [ObservableProperty]
    private string _iconWeight;

    [ObservableProperty]
    private string _name;

    private object? _selectedTraitItem;

    /// <summary>
    /// Default-tag-folder representation for trait-panel binding (folders + traits, with the root's
    /// children at the top level). Aliases the live <see cref="TagType.DefaultFolder"/>, which the
    /// editor mutates directly via commands, so changes flow in without mirroring. Rebuilt wholesale on
    /// external registry/file-open changes (<see cref="RefreshFromDomain"/>).
    /// </summary>
    public ObservableCollection<object> DefaultFolderNodes { get; } = [];

    /// <summary>Every <see cref="TraitKey"/> allowed for this type, used to populate the trait-add picker.</summary>
    public ObservableCollection<TraitKey> AvailableTraitKeys { get; } = [];

    /// <summary>One row per <see cref="TraitKey"/> in the registry, with a checkbox for this type's whitelist membership.</summary>
    public ObservableCollection<TraitWhitelistEntryViewModel> Whitelist { get; } = [];

    /// <summary>Value-based options for the icon-weight dropdown.</summary>
    public IReadOnlyList<string> WeightOptions { get; } = ["Thin", "Light", "Regular", "Bold", "Fill"];

    /// <summary>Builds the editor view model for <paramref name="type"/> from the live registry and library.</summary>
    public TagTypeEditorViewModel(LibraryViewModel library, TagType type, TagFolder rootFolder)
    {
        _library = library;
        _type = type;
        _rootFolder = rootFolder;

        _name = type.Name;
        _colorHex = type.Color.BodyColor;
        _iconWeightSelection = new GuardedSelection<string>(
            type.IconWeight,
            normalized =>
            {
                // The selection only calls this callback with a normalized weight, so Regular is
                // stored blank and never as the literal "Regular". The glyph preview is raised on
                // its own because it reads the weight straight from the type.
                Execute(new SetTagTypeIconWeightCommand(Registry, _type, normalized));
                OnPropertyChanged(nameof(IconPreviewGlyph));
            },
            NormalizeIconWeight);
        // Current is null for the blank sentinel, so the dropdown shows "Regular" for a type with
        // no stored weight. For example, a stored "Bold" shows as "Bold", and a stored blank or
        // "Regular" shows as "Regular".
        _iconWeight = _iconWeightSelection.Current ?? DefaultWeight;

        _traitReorder = BuildTraitReorder();

        TraitFolderNodeViewModel.PopulateEditable(DefaultFolderNodes, _type.DefaultFolder, _library,
            command => _library.Execute(command), ExecuteTraitTextTransient);
        BuildWhitelist();
        BuildAvailableTraitKeys();
    }

    /// <summary>
    /// The selected default-folder tree item (a <see cref="TraitEditorViewModel"/> or
    /// <see cref="TraitFolderNodeViewModel"/>); bound by the default-folder tree. Drives the trait panel.
    /// </summary>
    public object? SelectedTraitItem
    {
        get => _selectedTraitItem;
        set
        {
            // SelectedTrait is raised only when the selection actually changes.
            if (SetProperty(ref _selectedTraitItem, value))
            {
                OnPropertyChanged(nameof(SelectedTrait));
            }
        }
    }

    /// <summary>The selected trait when <see cref="SelectedTraitItem"/> is a trait (folders/root are <c>null</c>); drives the trait panel.</summary>
    public TraitEditorViewModel? SelectedTrait => _selectedTraitItem as TraitEditorViewModel;

    private TagRegistry Registry => _library.Registry;

    /// <summary>Picker seam (view-supplied): given this type's icon color and the editor's current weight, returns the chosen library icon and the icon color/weight that were current when it was picked, or <c>null</c> if cancelled; <see langword="null"/> until the host wires it.</summary>
    public Func<string, string?, Task<AssetPick?>>? IconPicker { get; set; }

    /// <summary>The type's linked icon asset (rendered to an Avalonia <see cref="IImage"/>), or <c>null</c> when none.</summary>
    public IImage? IconPreviewImage => _type.IconAsset is { } asset ? AssetImageSource.For(asset) : null;

    /// <summary>The icon-preview glyph shown when there is no iconAsset: the explicit <c>iconGlyph</c> else the <see cref="DefaultTagTypes"/> fallback for a built-in type.</summary>
    public string? EffectiveIconGlyph => DefaultTagTypes.IconGlyphFor(_type);

    /// <summary>Vector preview for the icon-glyph fallback, rendered with the current body color.</summary>
    public IImage? IconPreviewGlyph => PhosphorGlyphs.Image(EffectiveIconGlyph, TagBrush.FromHex(_type.Color.BodyColor), PhosphorGlyphs.ParseWeight(_type.IconWeight));

    /// <summary>True when no iconAsset and no effective glyph, so the preview shows its empty affordance.</summary>
    public bool HasNoIcon => _type.IconAsset is null && string.IsNullOrEmpty(EffectiveIconGlyph);

    /// <summary>True when a glyph preview (rather than an asset) is what the preview panel shows.</summary>
    public bool HasGlyphIcon => !string.IsNullOrEmpty(EffectiveIconGlyph);

    /// <summary>Commits the name and color edit fields in one step (title-bar save); ApplyNameCommand/ApplyColorCommand also call these.</summary>
    public void CommitAllEdits()
    {
        // The name is applied before the colour. Each one goes through Commit as its own command.
        ApplyName();
        ApplyColor();
    }

    /// <summary>
    /// The editor's identity is the root folder's Id and not an Id belonging to the tag type.
    /// </summary>
    public override Guid Id => _rootFolder.Id.Value;

    /// <inheritdoc />
    public override void RefreshFromDomain()
    {
        Name = _type.Name;
        ColorHex = _type.Color.BodyColor;
        SetIconWeightFromDomain();
        RaiseIconPreviewChanged();
        // The selected node's Id is recorded before the tree is rebuilt, because the rebuild
        // replaces the node view models. Selection is then found again by Id and not by reference.
        var selectedId = (_selectedTraitItem as TraitEditorViewModel)?.Id
            ?? (_selectedTraitItem as TraitFolderNodeViewModel)?.Id;
        TraitFolderNodeViewModel.PopulateEditable(DefaultFolderNodes, _type.DefaultFolder, _library,
            command => _library.Execute(command), ExecuteTraitTextTransient);
        BuildWhitelist();
        BuildAvailableTraitKeys();
        // When the selected Id is no longer in the rebuilt tree, FindTraitItem returns null and
        // the selection is cleared.
        if (selectedId is { } id)
        {
            SelectedTraitItem = FindTraitItem(DefaultFolderNodes, id);
        }
    }

    /// <summary>Captures which tree nodes are expanded in the trait folder layout and the current trait item/selected node.</summary>
    public void CaptureViewState(EditorViewState state)
    {
        state.SelectedTraitItemId = (_selectedTraitItem as TraitEditorViewModel)?.Id
            ?? (_selectedTraitItem as TraitFolderNodeViewModel)?.Id;
        // The map is cleared first, so Ids of folders that were removed do not carry over into the
        // saved state.
        state.TraitFolderExpansion.Clear();
        foreach (var folder in EnumerateFolders(DefaultFolderNodes))
        {
            state.TraitFolderExpansion[folder.Id] = folder.IsExpanded;
        }
    }

    /// <summary>Restores folder expansion and re-selects the trait item/node from the saved memory.</summary>
    public void ApplyViewState(EditorViewState state)
    {
        foreach (var folder in EnumerateFolders(DefaultFolderNodes))
        {
            // A folder with no saved entry keeps its current expansion state.
            if (state.TraitFolderExpansion.TryGetValue(folder.Id, out var expanded))
            {
                folder.IsExpanded = expanded;
            }
        }

        // When no Id was saved, the current selection is left as it is rather than cleared.
        if (state.SelectedTraitItemId is { } selectedId)
        {
            SelectedTraitItem = FindTraitItem(DefaultFolderNodes, selectedId);
        }
    }

    // — ITraitTreeHost —

    IReadOnlyList<TraitKey> ITraitTreeHost.AvailableTraitKeys => AvailableTraitKeys;

    IReadOnlyList<object> ITraitTreeHost.TraitTreeItems => DefaultFolderNodes;

    /// <summary>
    /// This is built again from the trait root and the allowed keys on every read.
    /// </summary>
    IReadOnlyList<TraitPickerEntry> ITraitTreeHost.AvailableTraitEntries => TraitPickerEntries.Build(_library.Manager.TraitRoot, AvailableTraitKeys);

    /// <inheritdoc />
    public bool CanReorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement) => _traitReorder.CanReorder(draggedIds, targetId, placement);

    /// <inheritdoc />
    public bool Reorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement) => _traitReorder.Reorder(draggedIds, targetId, placement);

    /// <inheritdoc />
    public void AddTraitAfter(TraitKey key, Guid anchorId) => _traitReorder.AddTraitAfter(key, anchorId);

    /// <inheritdoc />
    public void AddFolderAfter(string folderName, Guid anchorId) => _traitReorder.AddFolderAfter(folderName, anchorId);

    /// <inheritdoc />
    void ITraitTreeHost.RemoveTraitItem(Guid itemId) => _traitReorder.RemoveTraitItem(itemId);

    /// <inheritdoc />
    public void RemoveTraitItems(IReadOnlyList<Guid> itemIds) => _traitReorder.RemoveTraitItems(itemIds);

    /// <inheritdoc />
    public void RenameFolder(Guid folderId, string newName) => _traitReorder.RenameFolder(folderId, newName);


    /// <summary>Maps a blank/whitespace or <c>Regular</c> weight to the blank sentinel; any real non-Regular weight passes through unchanged.</summary>
    private static string? NormalizeIconWeight(string? value)
        => string.IsNullOrWhiteSpace(value) || string.Equals(value, DefaultWeight, StringComparison.Ordinal) ? null : value;

    /// <summary>
    /// Every dropdown change passes through the guarded selection. That is the only path by which
    /// an edited weight turns into a command.
    /// </summary>
    partial void OnIconWeightChanged(string value) => _iconWeightSelection.OnValueChanged(value);

    [RelayCommand]
    private async Task PickIcon()
    {
        if (IconPicker is null)
        {
            return;
        }

        var pick = await IconPicker(_type.Color.BodyColor, IconWeight);
        if (pick is null)
        {
            return;
        }

        // The picker is awaited, so the library may have stopped being live while the dialog was
        // open. In that case nothing is executed.
        if (!_library.IsLive)
        {
            return;
        }

        var asset = pick.Asset;
        if (asset is not null)
        {
            Execute(new SetTagTypeIconAssetCommand(Registry, _type, asset.Id, _library.Definitions.FindImageAsset));
        }
        else if (pick.GlyphKey is { } gk)
        {
            // The glyph, and any colour or weight that differ from the domain, run as one
            // BatchCommand, so a single undo reverts the whole pick.
            var cmds = new List<Command> { new SetTagTypeGlyphCommand(Registry, _type, gk) };
            // The picked color/weight are the exact ones shown at selection: apply them atomically with the glyph (no re-randomize).
            if (pick.GlyphColorHex is { } hex)
            {
                // The colour comparison ignores case, so "#ff0000" against "#FF0000" adds no
                // recolor command.
                if (!string.Equals(hex, _type.Color.BodyColor, StringComparison.OrdinalIgnoreCase))
                {
                    cmds.Add(new RecolorTagTypeCommand(Registry, _type, ItemColor.FromHex(hex)));
                }
            }

            // Uses the same sentinel rule as NormalizeIconWeight: "Regular" becomes null before it
            // is compared with the stored weight. Without this, a Regular pick on a blank-weight
            // type would issue a command that does nothing.
            var w = string.Equals(pick.GlyphWeight, DefaultWeight, StringComparison.Ordinal) ? null : pick.GlyphWeight;
            if (!string.Equals(w, _type.IconWeight, StringComparison.Ordinal))
            {
                cmds.Add(new SetTagTypeIconWeightCommand(Registry, _type, w));
            }

            // When only the glyph changed, the lone command runs as it is and is not wrapped in a
            // one-item batch.
            Execute(cmds.Count == 1 ? cmds[0] : new BatchCommand(cmds));
        }

        // This runs after every completed pick, including an asset pick, so the weight, colour and
        // preview reflect what the commands actually stored.
        SetIconWeightFromDomain();
        // Setting ColorHex from the type rather than from the pick means the field shows the
        // stored colour even when no recolor was added.
        ColorHex = _type.Color.BodyColor;
        RaiseIconPreviewChanged();
    }

    /// <summary>Syncs the editor's icon-weight selection from the domain truth, always notifying.</summary>
    private void SetIconWeightFromDomain()
    {
        _iconWeightSelection.SyncFromDomain(_type.IconWeight);
        // Writes the backing field directly instead of going through IconWeight, so
        // OnIconWeightChanged does not run and no SetTagTypeIconWeightCommand is issued for a
        // value that came from the domain. The explicit notification below keeps the view in step
        // anyway.
        _iconWeight = _iconWeightSelection.Current ?? DefaultWeight;
        OnPropertyChanged(nameof(IconWeight));
    }

    [RelayCommand]
    private void ClearIcon()
    {
        Execute(new ClearTagTypeIconCommand(Registry, _type));
        RaiseIconPreviewChanged();
    }

    private void RaiseIconPreviewChanged()
    {
        OnPropertyChanged(nameof(IconPreviewImage));
        OnPropertyChanged(nameof(EffectiveIconGlyph));
        OnPropertyChanged(nameof(IconPreviewGlyph));
        OnPropertyChanged(nameof(HasNoIcon));
        OnPropertyChanged(nameof(HasGlyphIcon));
    }

    protected override void Execute(Command command) => _library.Execute(command);

    /// <summary>Executes an in-flight editor-text command as a transient command.</summary>
    private void ExecuteTraitTextTransient(Command command) => _library.CommandManager.ExecuteTransient(command);

    private void BuildWhitelist()
    {
        // Rows are ordered by name. ReconcileById matches rows to keys by Id, so an existing row
        // is kept and only its IsAllowed value is refreshed.
        var keys = Registry.TraitKeys.Items.OrderBy(k => k.Name).ToList();
        CollectionSync.ReconcileById(
            Whitelist,
            keys,
            static key => key.Id,
            static row => row.Key.Id,
            key => new TraitWhitelistEntryViewModel(this, key, Registry.IsAllowed(key, _type)),
            (key, row) =>
            {
                // The update path rereads membership from the registry, so a whitelist change that
                // happens outside this editor still shows in an existing row.
                row.IsAllowed = Registry.IsAllowed(key, _type);
                return row;
            });
    }

    [RelayCommand]
    private void ApplyName()
        => Commit(Name, _type.Name, () => new RenameTagTypeCommand(Registry, _type, Name));

    [RelayCommand]
    private void ApplyColor()
        => Commit(ColorHex, _type.Color.BodyColor,
            () => new RecolorTagTypeCommand(Registry, _type, ItemColor.FromHex(ColorHex)));

    [RelayCommand]
    private Task PickColor() => RunColorPickerAsync(ColorHex, hex =>
    {
        // The hex value is set before ApplyColor runs, because Commit compares ColorHex with the
        // type's current body colour.
        ColorHex = hex;
        ApplyColor();
    });

    internal void AllowTraitKey(TraitKey key) => _library.Execute(new AddTypeToTraitWhitelistCommand(Registry, key, _type));

    internal void DisallowTraitKey(TraitKey key) => _library.Execute(new RemoveTypeFromTraitWhitelistCommand(Registry, key, _type));

    /// <summary>Every <see cref="TraitKey"/> currently allowed for this type — the trait-add picker source.</summary>
    private void BuildAvailableTraitKeys()
    {
        // This keeps the order of the registry, unlike the Whitelist, which is sorted by name.
        var allowed = new List<TraitKey>();
        foreach (var key in Registry.TraitKeys.Items)
        {
            if (Registry.IsAllowed(key, _type))
            {
                allowed.Add(key);
            }
        }

        CollectionSync.SyncInPlace(AvailableTraitKeys, allowed);
    }

    /// <summary>Wires the shared <see cref="TraitTreeReorderController"/> to this editor's default tag folder, routing commands through the library manager.</summary>
    private TraitTreeReorderController BuildTraitReorder()
    {
        return new TraitTreeReorderController(
            root: () => _type.DefaultFolder,
            execute: command => _library.Execute(command),
            move: (source, destination, fromId, toId, index, sameFolder) => sameFolder
                ? new MoveFolderCommand<ITagItem>(() => _type.DefaultFolder, () => destination, () => destination, fromId, toId, index)
                : new MoveFolderCommand<ITagItem>(() => _type.DefaultFolder, () => source, () => destination, fromId, toId, index),
            add: (folder, items, index) => new AddFolderCommand<ITagItem>(() => _type.DefaultFolder, () => folder, items, index),
            remove: (parent, ids) => new RemoveFolderCommand<ITagItem>(() => parent, ids),
            notifyRefused: message => _library.StatusNotifications?.Warn(message));
    }

    /// <summary>Finds a trait editor or trait folder by Id anywhere in the tree (used to re-select after a rebuild).</summary>
    private static object? FindTraitItem(IEnumerable<object> items, Guid id)
    {
        foreach (var item in items)
        {
            if (item is TraitEditorViewModel trait && trait.Id == id)
            {
                return trait;
            }

            if (item is TraitFolderNodeViewModel folder)
            {
                if (folder.Id == id)
                {
                    return folder;
                }

                // The search is depth first, and a match found inside a folder returns before
                // later siblings are checked.
                var nested = FindTraitItem(folder.TraitItems, id);
                if (nested is not null)
                {
                    return nested;
                }
            }
        }

        return null;
    }

    private static IEnumerable<TraitFolderNodeViewModel> EnumerateFolders(IEnumerable<object> items)
    {
        foreach (var item in items)
        {
            if (item is TraitFolderNodeViewModel folder)
            {
                // Folders are returned in pre-order, with each parent before its nested folders.
                // Trait items are not returned.
                yield return folder;
                foreach (var nested in EnumerateFolders(folder.TraitItems))
                {
                    yield return nested;
                }
            }
        }
    }
}
