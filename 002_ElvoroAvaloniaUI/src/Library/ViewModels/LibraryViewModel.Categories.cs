/*
 * Drives the library's category navigator: it rebuilds the fixed set of categories, works out
 * which create actions the active category offers, and limits the Scenes category to one of three
 * scene-folder roots. The create choices, navigator children and fallback node are not stored;
 * each read recomputes them from ActiveCategory, Selected and the active scene root, so callers
 * raise property-changed notifications whenever those inputs move. SetActiveSceneCatalogRoot
 * switches roots and re-notifies every dependent property. TryCreateSelectedLeaf runs a single
 * create command directly. Definition-kind helpers decide which metric, marker or outcome folder
 * receives new items, and tag-type helpers add types and find deleted defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Definitions;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Commands.AppDomain.Library.Tags.LibraryManagerLevel;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel : UndoableViewModelBase, IBackgroundNoteReferenceCatalog, IHistoryViewModel, IAmbientRendererSource, IEditorPanelReferenceCatalog, IReorderTarget, IFocusSceneSwitchHost
{
    /// <summary>
    /// Rebuilt on every read. For example, on Tags with CanAddTag false and two missing default
    /// types, it yields three entries: "Add tag type" and two "Restore … type" choices, each
    /// carrying its default type as the parameter.
    /// </summary>
    public IReadOnlyList<LibraryCreateChoice> CategoryCreateChoices
    {
        get
        {
            // Null when the selection is not a library node, which sends the cases below to the
            // navigator fallback.
            LibraryNodeViewModel? selected = Selected as LibraryNodeViewModel;
            switch (ActiveCategory?.Name)
            {
                case TagsGroupName:
                    List<LibraryCreateChoice> choices = [];
                    if (CanAddTag()) choices.Add(new LibraryCreateChoice("Add tag", AddTagCommand));
                    choices.Add(new LibraryCreateChoice("Add tag type", AddTagTypeCommand));
                    choices.AddRange(MissingDefaultTagTypes.Select(defaultType => new LibraryCreateChoice(
                        $"Restore {defaultType.Name} type",
                        RestoreDefaultTagTypeCommand,
                        defaultType)));
                    return choices;
                case MetricsGroupName:
                    return [new LibraryCreateChoice("Add metric", AddMetricCommand)];
                case MarkersGroupName:
                    return [new LibraryCreateChoice("Add marker", AddMarkerCommand)];
                case OutcomesGroupName:
                    return [new LibraryCreateChoice("Add outcome", AddOutcomeCommand)];
                case BackgroundNotesGroupName:
                    // The selected node is the target only when CanAddBackgroundNote accepts it;
                    // otherwise the note goes under the category's fallback node.
                    return [new LibraryCreateChoice("Add note", AddBackgroundNoteCommand, CanAddBackgroundNote(selected) ? selected : NavigatorFallbackNode)];
                case TraitKeysGroupName:
                    return [new LibraryCreateChoice("Add trait", AddTraitKeyCommand, CanAddTrait(selected) ? selected : NavigatorFallbackNode)];
                case StoryPositionGroupName:
                {
                    // Prefers a selected node that can hold folders, then the active catalog root.
                    // CanAddFolder is checked again on the result, so the list is empty when
                    // neither qualifies.
                    LibraryNodeViewModel scene = selected is not null && CanAddFolder(selected)
                        ? selected
                        : NavigatorFallbackNode!;
                    return CanAddFolder(scene)
                        ? [new LibraryCreateChoice("Add folder", AddFolderCommand, scene)]
                        : [];
                }
                default:
                    return [];
            }
        }
    }

    /// <summary>
    /// Runs one create action without a menu. It differs from CategoryCreateChoices in two ways:
    /// metrics, markers and outcomes use the node-targeted commands with selected ?? fallback, and
    /// Scenes adds a scene rather than a folder. Returns false when nothing applies, so the caller
    /// can handle the gesture some other way.
    /// </summary>
    internal bool TryCreateSelectedLeaf()
    {
        LibraryNodeViewModel? selected = Selected as LibraryNodeViewModel;
        LibraryNodeViewModel? fallback = NavigatorFallbackNode;
        LibraryCreateChoice? leaf = ActiveCategory?.Name switch
        {
            TagsGroupName when CanAddTag() => new LibraryCreateChoice("Add tag", AddTagCommand),
            MetricsGroupName => new LibraryCreateChoice("Add metric", AddMetricToNodeCommand, selected ?? fallback),
            MarkersGroupName => new LibraryCreateChoice("Add marker", AddMarkerToNodeCommand, selected ?? fallback),
            OutcomesGroupName => new LibraryCreateChoice("Add outcome", AddOutcomeToNodeCommand, selected ?? fallback),
            BackgroundNotesGroupName => new LibraryCreateChoice("Add note", AddBackgroundNoteCommand, CanAddBackgroundNote(selected) ? selected : fallback),
            TraitKeysGroupName => new LibraryCreateChoice("Add trait", AddTraitKeyCommand, CanAddTrait(selected) ? selected : fallback),
            StoryPositionGroupName when ResolveSceneCreateTarget(selected) is { } scene => new LibraryCreateChoice("Add scene", AddSceneCommand, scene),
            _ => null
        };
        // Checking CanExecute first means a command that rejects this parameter is reported as not
        // handled instead of being run.
        if (leaf is null || !leaf.Command.CanExecute(leaf.Parameter))
        {
            return false;
        }

        leaf.Command.Execute(leaf.Parameter);
        return true;
    }

    /// <summary>
    /// Tries the selection first, then the catalog root. A null result makes the StoryPosition arm
    /// above fail to match, so the switch falls through to null.
    /// </summary>
    private LibraryNodeViewModel? ResolveSceneCreateTarget(LibraryNodeViewModel? selectedNode) =>
        CanAddScene(selectedNode)
            ? selectedNode
            : CanAddScene(NavigatorFallbackNode) ? NavigatorFallbackNode : null;

    public bool HasCategoryCreateAction => CategoryCreateChoices.Count > 0;

    /// <summary>
    /// Zero choices gives no label and exactly one reuses that choice's label. Two or more collapse
    /// into a generic "Add…" entry.
    /// </summary>
    public string? CategoryCreateActionLabel => CategoryCreateChoices.Count switch
    {
        0 => null,
        1 => CategoryCreateChoices[0].Label,
        _ => "Add…"
    };

    /// <summary>
    /// Must be called whenever Selected, ActiveCategory, the scene root or tag-type state changes,
    /// because these three properties are computed and never cached.
    /// </summary>
    private void NotifyCategoryCreateActionChanged()
    {
        OnPropertyChanged(nameof(CategoryCreateChoices));
        OnPropertyChanged(nameof(CategoryCreateActionLabel));
        OnPropertyChanged(nameof(HasCategoryCreateAction));
    }
    public bool IsShowingStoryPositionCategory => ActiveCategory?.Name == StoryPositionGroupName;

    /// <summary>
    /// For Scenes, shows the children of the root folder matching the active catalog id, not the
    /// category's direct children. It is empty if that folder is not among them.
    /// </summary>
    public IEnumerable<LibraryNodeViewModel> ActiveNavigatorChildren =>
        IsShowingStoryPositionCategory
            ? ActiveCategory?.Children.OfType<SceneFolderNodeViewModel>()
                  .FirstOrDefault(node => node.Folder.Id == ActiveSceneCatalogRootId)?.Children
              ?? []
            : ActiveCategory?.Children ?? [];

    /// <summary>
    /// The active scene root id for Scenes; otherwise the category group's id, or Guid.Empty when
    /// no category is active.
    /// </summary>
    public Guid NavigatorFallbackTargetId =>
        IsShowingStoryPositionCategory
            ? ActiveSceneCatalogRootId.Value
            : ActiveCategory?.Group.Id ?? Guid.Empty;

    /// <summary>
    /// Uses the same root-folder lookup as ActiveNavigatorChildren, so the fallback always matches
    /// the list being shown. It can be null if that folder is absent.
    /// </summary>
    public LibraryNodeViewModel? NavigatorFallbackNode =>
        IsShowingStoryPositionCategory
            ? ActiveCategory?.Children.OfType<SceneFolderNodeViewModel>()
                  .FirstOrDefault(node => node.Folder.Id == ActiveSceneCatalogRootId)
            : ActiveCategory?.Group;

    public bool IsOnScreenSceneCatalog =>
        ActiveSceneCatalogRootId == Manager.StoryScenePosition.Id;

    public bool IsOffScreenSceneCatalog =>
        ActiveSceneCatalogRootId == Manager.OffScreenScenePosition.Id;

    public bool IsPotentialSceneCatalog =>
        ActiveSceneCatalogRootId == Manager.PotentialScenePosition.Id;

    /// <summary>
    /// Defaults to the on-screen story root until a catalog is chosen explicitly.
    /// </summary>
    private SceneFolderId ActiveSceneCatalogRootId =>
        _activeSceneCatalogRootId ?? Manager.StoryScenePosition.Id;

    /// <summary>
    /// Any id that matches neither the off-screen nor the potential root resolves to the story
    /// root, which mirrors the default above.
    /// </summary>
    private SceneFolder ActiveSceneCatalogRoot
    {
        get
        {
            if (ActiveSceneCatalogRootId == Manager.OffScreenScenePosition.Id)
            {
                return Manager.OffScreenScenePosition;
            }
            return ActiveSceneCatalogRootId == Manager.PotentialScenePosition.Id
                ? Manager.PotentialScenePosition
                : Manager.StoryScenePosition;
        }
    }

    [RelayCommand]
    private void ShowOnScreenScenes() => SetActiveSceneCatalogRoot(Manager.StoryScenePosition.Id);

    [RelayCommand]
    private void ShowOffScreenScenes() => SetActiveSceneCatalogRoot(Manager.OffScreenScenePosition.Id);

    [RelayCommand]
    private void ShowPotentialScenes() => SetActiveSceneCatalogRoot(Manager.PotentialScenePosition.Id);

    /// <summary>
    /// The early return skips reconciling and notifying when the root is unchanged. TreeReconciling
    /// is raised before the field changes.
    /// </summary>
    private void SetActiveSceneCatalogRoot(SceneFolderId rootId)
    {
        if (ActiveSceneCatalogRootId == rootId) return;
        TreeReconciling?.Invoke();
        _activeSceneCatalogRootId = rootId;
        OnPropertyChanged(nameof(ActiveNavigatorChildren));
        OnPropertyChanged(nameof(NavigatorFallbackTargetId));
        OnPropertyChanged(nameof(IsOnScreenSceneCatalog));
        OnPropertyChanged(nameof(IsOffScreenSceneCatalog));
        OnPropertyChanged(nameof(IsPotentialSceneCatalog));
        OnPropertyChanged(nameof(NavigatorFallbackNode));
        NotifyCategoryCreateActionChanged();
    }

    public AssetKind? ActiveAssetKind => ActiveCategory?.Name switch
    {
        AssetsGroupName => AssetKind.Image,
        IconsGroupName => AssetKind.Icon,
        _ => null
    };

    /// <summary>
    /// Created once and reused. Each reorder writes the new category order into the current
    /// settings and applies them, so BuildCategories restores that order later.
    /// </summary>
    public IReorderTarget CategoryReorderTarget => _categoryReorderTarget ??= new FlatNavigationReorderTarget<LibraryCategory>(
        Categories,
        order =>
        {
            _settings.Current.LibraryNavigationOrder = order.ToList();
            _settings.Apply(_settings.Current);
        });

    public Func<string, string, string, Task<bool>>? DestructiveConfirm { get; set; }

    /// <summary>
    /// Gates EmptyRecycleBin through the RelayCommand CanExecute binding.
    /// </summary>
    public bool CanEmptyRecycleBin => RecycleBin.VisibleItems.Count > 0;
    public bool HasRecycleBinRows => BinGroup.Children.Count > 0;

    [RelayCommand]
    private void ToggleBin() => IsBinOpen = !IsBinOpen;

    [RelayCommand(CanExecute = nameof(CanEmptyRecycleBin))]
    private async Task EmptyRecycleBin() =>
        await MarkForDeferredDestruction(RecycleBin.VisibleItems.Select(static item => item.Id).ToList(), "Empty recycle bin?", "Empty bin");

    /// <summary>
    /// Remembers the active category by key across the rebuild. The stored navigation order is
    /// applied after all nine categories are added, so Categories[0] always exists as the fallback.
    /// </summary>
    private void BuildCategories()
    {
        string? activeKey = ActiveCategory?.Key;

        Categories.Clear();
        Categories.Add(new LibraryCategory(TagsGroupName, "Tags", "tag", _tagsGroup));
        Categories.Add(new LibraryCategory(MetricsGroupName, "Metrics", "gauge", _metricsGroup));
        Categories.Add(new LibraryCategory(MarkersGroupName, "Markers", "map-pin", _markersGroup));
        Categories.Add(new LibraryCategory(OutcomesGroupName, "Outcomes", "check-circle", _outcomesGroup));
        Categories.Add(new LibraryCategory(StoryPositionGroupName, "Scenes", "file-text", _storyPositionGroup));
        Categories.Add(new LibraryCategory(BackgroundNotesGroupName, "Notes", "notebook", _backgroundNotesGroup));
        Categories.Add(new LibraryCategory(TraitKeysGroupName, "Traits", "list-dashes", _traitKeysGroup));
        Categories.Add(new LibraryCategory(AssetsGroupName, "Images", "image", _assetsGroup));
        Categories.Add(new LibraryCategory(IconsGroupName, "Icons", "smiley", _iconsGroup));

        FlatNavigationReorderTarget<LibraryCategory>.ApplyStoredOrder(Categories, _settings.Current.LibraryNavigationOrder);
        ActiveCategory = Categories.FirstOrDefault(category => category.Key == activeKey) ?? Categories[0];
    }

    /// <summary>
    /// Folders report their own kind, leaf nodes map by type, and the three root group nodes map by
    /// id. Any other node gives null, meaning it is not a definition target.
    /// </summary>
    public static LibraryDefinitionKind? DefinitionKindFor(LibraryNodeViewModel? node)
    {
        switch (node)
        {
            case LibraryDefinitionFolderNodeViewModel folderNode:
                return folderNode.Folder.Kind;
            case MetricKeyNodeViewModel:
                return LibraryDefinitionKind.Metric;
            case MarkerNodeViewModel:
                return LibraryDefinitionKind.Marker;
            case OutcomeNodeViewModel:
                return LibraryDefinitionKind.Outcome;
            case GroupNodeViewModel groupNode when groupNode.Id == MetricsGroupId:
                return LibraryDefinitionKind.Metric;
            case GroupNodeViewModel groupNode when groupNode.Id == MarkersGroupId:
                return LibraryDefinitionKind.Marker;
            case GroupNodeViewModel groupNode when groupNode.Id == OutcomesGroupId:
                return LibraryDefinitionKind.Outcome;
            default:
                return null;
        }
    }

    /// <summary>
    /// A null node, or a node of another kind, puts the item at the end of that kind's root (a null
    /// index). A node of the same kind defers to ResolveDefinitionFolderInsertTarget, taking its
    /// parent and index. The result is null if that lookup fails.
    /// </summary>
    private (LibraryDefinitionFolder Parent, int? InsertIndex)? ResolveDefinitionItemTarget(LibraryNodeViewModel? node, LibraryDefinitionKind kind)
    {
        if (node is null)
        {
            return (Manager.RootFor(kind), null);
        }

        LibraryDefinitionKind? nodeKind = DefinitionKindFor(node);
        if (nodeKind != kind)
        {
            return (Manager.RootFor(kind), null);
        }

        return ResolveDefinitionFolderInsertTarget(node) is { } target
            ? (target.Item2, target.Item4)
            : null;
    }

    [RelayCommand]
    private void AddTagType()
    {
        // Picks the first name the registry does not already hold, so repeated adds do not
        // collide.
        var type = new TagType(UniqueName(NewTagTypeName, candidate => !Registry.Types.Exists(candidate)));
        Execute(new AddTagTypeCommand(Manager, type));
        // Locates the tag folder created for the new type so it can be renamed at once. The rename
        // receives null if no folder is found.
        var folderNode = Manager.Tags.Items.FirstOrDefault(folder => folder.Type.Equals(type));
        BeginInlineRename(folderNode is null ? null : FindNode(folderNode.Id.Value));
    }

    /// <summary>
    /// Lists the default types that cannot be found anywhere, so each one gets a "Restore" choice.
    /// </summary>
    public IReadOnlyList<TagType> MissingDefaultTagTypes =>
        DefaultTagTypes.All.Where(IsDefaultTagTypeMissing).ToList();

    /// <summary>
    /// A default counts as missing only if it is absent from the registry, absent from the recycle
    /// bin, and not captured by undo history. This keeps an undo or restore from bringing back a
    /// second copy. With no history, only the first two checks apply.
    /// </summary>
    private bool IsDefaultTagTypeMissing(TagType defaultType)
    {
        if (Registry.Types.Exists(defaultType.Id.Value)) return false;
        if (RecycleBin.Items.Items.OfType<TagType>().Any(type => type.Id == defaultType.Id)) return false;
        return _undoHistory?.EnumerateCapturedInstances<TagType>().All(type => type.Id != defaultType.Id) ?? true;
    }

    /// <summary>
    /// Beyond being missing, a default can be restored only if its definition exists and every
    /// whitelisted trait key is still registered.
    /// </summary>
    private bool CanRestoreDefaultTagType(TagType? defaultType)
    {
        if (defaultType is null || !IsDefaultTagTypeMissing(defaultType)) return false;
        DefaultTagTypeDefinition? definition = DefaultTagTypes.AllDefinitions.FirstOrDefault(item => item.Type.Id == defaultType.Id);
        return definition is not null && definition.WhitelistedTraits.All(key => Registry.TraitKeys.Exists(key.Id.Value));
    }
}
