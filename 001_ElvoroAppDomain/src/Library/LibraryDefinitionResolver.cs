/*
 * Resolves library definitions by id: tags, traits, trait keys, metric keys, markers, outcomes,
 * background notes and image assets. Each lookup tries the live library registries first, then the
 * recycle bin, then instances captured by the undo history, and returns the first match. The
 * recycle bin and undo history are optional, and a null one adds nothing to the search. Because of
 * this order, a live item hides a recycled or captured item with the same id.
 */
using System.Collections.Immutable;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Library;

public sealed class LibraryDefinitionResolver
{
    private readonly LibraryManager _library;
    private readonly RecycleBin? _recycleBin;
    private readonly IUndoHistoryRegistry? _undoHistory;

    public LibraryDefinitionResolver(
        LibraryManager library,
        RecycleBin? recycleBin = null,
        IUndoHistoryRegistry? undoHistory = null)
    {
        // The library is required; the recycle bin and undo history may be left null.
        _library = library ?? throw new ArgumentNullException(nameof(library));
        _recycleBin = recycleBin;
        _undoHistory = undoHistory;
    }

    /// <summary>
    /// The sequence is lazy and is rebuilt on each enumeration. DistinctBy keeps the first tag seen
    /// for each id, so a live tag wins over a copy in the bin, and a recycled tag wins over an undo
    /// capture.
    /// </summary>
    public IEnumerable<BaseTag> AllTags()
    {
        return _library.Registry.Tags.Items
            .Concat(_recycleBin?.Items.Items.OfType<BaseTag>() ?? [])
            .Concat(_recycleBin?.Items.Items.OfType<TagFolder>().SelectMany(folder => folder.GetAllOfType<BaseTag>()) ?? [])
            .Concat(FindCapturedAll<BaseTag>())
            .DistinctBy(tag => tag.Id);
    }

    public BaseTag? FindTag(TagId tagId)
        => _library.Registry.FindTag(tagId)
           ?? FindRecycled<BaseTag>(tagId.Value)
           ?? FindCaptured<BaseTag>(tagId.Value);

    public Trait? FindTrait(TraitId traitId)
    {
        var trait = _library.Registry.FindTrait(traitId);
        if (trait is not null)
            return trait;

        // Recycled traits are searched only inside the trait folders of recycled tags, including
        // tags nested in recycled tag folders. Top-level Trait items in the bin are not checked
        // before falling back to undo captures.
        return AllRecycledTags()
                   .SelectMany(tag => tag.TraitFolder.GetAllTraits())
                   .FirstOrDefault(trait => trait.Id == traitId)
               ?? FindCaptured<Trait>(traitId.Value);
    }

    public TraitKey? FindTraitKey(TraitKeyId traitKeyId)
        => _library.Registry.TraitKeys.Items.FirstOrDefault(key => key.Id == traitKeyId)
           ?? FindRecycled<TraitKey>(traitKeyId.Value)
           ?? FindCaptured<TraitKey>(traitKeyId.Value);

    public MetricKey? FindMetricKey(MetricKeyId metricKeyId)
        => _library.MetricRegistry.Keys.Items.FirstOrDefault(key => key.Id == metricKeyId)
           ?? FindRecycledDefinition<MetricKey>(metricKeyId.Value)
           ?? FindCaptured<MetricKey>(metricKeyId.Value);

    public Marker? FindMarker(MarkerId markerId)
        => _library.MarkerRegistry.FindById(markerId)
           ?? FindRecycledDefinition<Marker>(markerId.Value)
           ?? FindCaptured<Marker>(markerId.Value);

    public Outcome? FindOutcome(OutcomeId outcomeId)
        => _library.OutcomeRegistry.FindById(outcomeId)
           ?? FindRecycledDefinition<Outcome>(outcomeId.Value)
           ?? FindCaptured<Outcome>(outcomeId.Value);

    public BackgroundNote? FindBackgroundNote(BackgroundNoteId noteId)
        => _library.FindBackgroundNote(noteId)
           ?? FindRecycled<BackgroundNote>(noteId.Value)
           ?? FindCaptured<BackgroundNote>(noteId.Value);

    public ImageAsset? FindImageAsset(AssetId assetId)
        => _library.GetAllAssets().FirstOrDefault(asset => asset.Id == assetId)
           ?? FindRecycled<ImageAsset>(assetId.Value)
           ?? FindCaptured<ImageAsset>(assetId.Value);

    /// <summary>
    /// Yields top-level recycled tags followed by every tag nested in a recycled TagFolder.
    /// </summary>
    private IEnumerable<BaseTag> AllRecycledTags()
    {
        if (_recycleBin is null)
            return [];

        return _recycleBin.Items.Items.OfType<BaseTag>()
            .Concat(_recycleBin.Items.Items.OfType<TagFolder>().SelectMany(folder => folder.GetAllOfType<BaseTag>()));
    }

    private T? FindCaptured<T>(Guid id) where T : class, IUnique
    {
        // Matching relies on IUnique's Guid Id, so typed ids are passed in by their Value.
        return FindCapturedAll<T>().FirstOrDefault(item => item.Id == id);
    }

    private IEnumerable<T> FindCapturedAll<T>() where T : class
    {
        // With no undo history this yields an empty sequence, so callers need no null check.
        return _undoHistory?.EnumerateCapturedInstances<T>() ?? [];
    }

    /// <summary>
    /// Checks top-level bin items of type T first. It then descends into folders only for tags and
    /// trait keys, and every other type returns null.
    /// </summary>
    private T? FindRecycled<T>(Guid id) where T : class, IUnique
    {
        var direct = _recycleBin?.Items.Items.OfType<T>().FirstOrDefault(item => item.Id == id);
        if (direct is not null)
            return direct;

        if (_recycleBin is null)
            return null;

        // The type check is exact. A call with a BaseTag subclass as T skips the TagFolder search,
        // because typeof(Derived) differs from typeof(BaseTag).
        if (typeof(T) == typeof(BaseTag))
        {
            return _recycleBin.Items.Items.OfType<TagFolder>()
                .SelectMany(folder => folder.GetAllOfType<BaseTag>())
                .FirstOrDefault(tag => tag.Id.Value == id) as T;
        }

        if (typeof(T) == typeof(TraitKey))
        {
            return _recycleBin.Items.Items.OfType<TraitKeyFolder>()
                .SelectMany(folder => folder.GetAllTraitKeys())
                .FirstOrDefault(key => key.Id.Value == id) as T;
        }

        return null;
    }

    /// <summary>
    /// Extends FindRecycled for metric keys, markers and outcomes. These can also sit inside
    /// recycled LibraryDefinitionFolder items, which FindRecycled does not open.
    /// </summary>
    private T? FindRecycledDefinition<T>(Guid id)
        where T : class, IUnique
    {
        var direct = FindRecycled<T>(id);
        if (direct is not null)
            return direct;

        if (_recycleBin is null)
            return null;

        return _recycleBin.Items.Items.OfType<LibraryDefinitionFolder>()
            .SelectMany(folder => folder.GetAllItems().OfType<T>())
            .FirstOrDefault(item => item.Id == id);
    }
}
