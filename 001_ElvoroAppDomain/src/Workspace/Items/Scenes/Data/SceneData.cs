using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Workspace.Items.Scenes.Data;

/// <summary>
/// The content of one scene: its title, summary and notes, its beats, metric values, consequences,
/// markers and attached notes, and its prose <see cref="SceneDraft"/>. Several workspace scenes can
/// show the same instance; the library files it under a story-position folder.
/// </summary>
public class SceneData : Identity<SceneData, SceneId>, ISceneExplore, IRecyclable, IDeepCloneable<SceneData>, IFreelyNamed
{
    public SceneData(
        SceneId id,
        string title,
        string summary,
        bool onScreen,
        IdentityTrack<BeatData> beats,
        IdentityTrack<MetricValue> metrics)
        : base(id)
    {
        Title = title;
        Summary = summary;
        OnScreen = onScreen;
        Beats = beats;
        Metrics = metrics;
    }

    /// <summary>
    /// Starts with a new id, empty title and summary, off screen, with no beats and no metric values.
    /// </summary>
    public SceneData()
        : this(
            SceneId.New(),
            string.Empty,
            string.Empty,
            false,
            TrackFactory.NewIdentityStack<BeatData>(),
            TrackFactory.NewIdentityStack<MetricValue>())
    {
    }

    /// <summary>The non-unique title of this scene.</summary>
    public string Title { get; set; }

    /// <summary>Alias for <see cref="Title"/>, so renaming this scene renames its title.</summary>
    public string Name
    {
        get => Title;
        set => Title = value;
    }

    public string Summary { get; set; }

    /// <summary>The author's free notes on the scene.</summary>
    public string Notes { get; set; } = string.Empty;

    /// <summary>Whether the scene is told on the page; off-screen scenes are filed apart.</summary>
    public bool OnScreen { get; set; }

    public SceneStatus Status { get; set; } = SceneStatus.Outline;

    /// <summary>Whether the author dismissed the hint to move the status on once the draft has words.</summary>
    public bool DraftStatusNudgeDismissed { get; set; }

    /// <summary>The point-of-view character, or <see cref="TagId.None"/> when the scene has none.</summary>
    public TagId PovCharacterId { get; set; } = TagId.None;

    public IdentityTrack<BeatData> Beats { get; }

    public IdentityTrack<MetricValue> Metrics { get; }

    public IdentityTrack<ConsequenceData> Consequences { get; } = TrackFactory.NewIdentityStack<ConsequenceData>();

    /// <summary>Alternative versions of this scene that are not placed on the workspace.</summary>
    public IdentityTrack<PotentialScene> Potentials { get; } = TrackFactory.NewIdentityStack<PotentialScene>();

    /// <summary>Markers pinned to this scene.</summary>
    public List<MarkerId> MarkerIds { get; } = [];

    /// <summary>Background notes attached to this scene.</summary>
    public List<BackgroundNoteId> AttachedNoteIds { get; } = [];

    /// <summary>The scene's prose.</summary>
    public SceneDraft Draft { get; private set; } = new();

    /// <summary>
    /// Whether the scene's manuscript comes from its draft rather than from its beats: true once the
    /// status has left <see cref="SceneStatus.Outline"/>, even while the draft is still empty.
    /// </summary>
    public bool IsDraftSourced => Status >= SceneStatus.Draft;

    /// <summary>The value this scene holds for the metric, or null when it holds none.</summary>
    public MetricValue? GetMetricValue(MetricKeyId metricKeyId) =>
        Metrics.Items.FirstOrDefault(value => value.MetricKeyId == metricKeyId);

    /// <summary>
    /// Gets all tags on the scene's beats, each once, in beat order. The list may contain types you
    /// didn't choose, so always check the type before you cast.
    /// </summary>
    public List<BaseTag> GetAllTags() => GetAllTags<BaseTag>();

    /// <summary>
    /// Gets all tags on the scene's beats that match TTag (or derive from it), each once.
    /// </summary>
    public List<TTag> GetAllTags<TTag>() where TTag : BaseTag =>
        Beats.Items
            .SelectMany(beat => beat.Tags.Items)
            .OfType<TTag>()
            .Distinct()
            .ToList();

    /// <summary>Lists every tag type used on the scene's beats, each once.</summary>
    public List<TagType> GetAllTagTypes() =>
        GetAllTags()
            .Select(tag => tag.Type)
            .Distinct()
            .ToList();

    /// <summary>The location tags present in the scene, first appearance first.</summary>
    public IEnumerable<LocationTag> Locations() => GetAllTags<LocationTag>();

    /// <summary>
    /// Yields this scene's own data. Tags hold no scene data of their own, so nothing else is added.
    /// </summary>
    public IEnumerable<SceneData> IterateSceneDataTagged()
    {
        yield return this;
    }

    /// <summary>
    /// This scene's searchable text: title, summary, notes, each beat's text, then the draft prose.
    /// </summary>
    public IEnumerable<string> SearchableText()
    {
        yield return Title;
        yield return Summary;
        yield return Notes;
        foreach (BeatData beat in Beats.Items)
        {
            foreach (string text in beat.SearchableText())
                yield return text;
        }

        yield return Draft.Text;
    }

    /// <summary>Whether <see cref="SearchableText"/> contains the query, using <see cref="TextSearch.ContainsQuery"/>.</summary>
    public bool ContainsText(string query) => TextSearch.ContainsQuery(SearchableText(), query);

    /// <summary>
    /// A copy with a fresh <see cref="SceneId"/>. Beats are deep-cloned with new ids, and the draft's
    /// checked and dismissed beat ids are remapped to them; metric values are copied under new ids.
    /// Consequences and potential scenes are shared.
    /// </summary>
    public SceneData CloneDeep()
    {
        var beatIdRemap = new Dictionary<BeatId, BeatId>();
        var beats = TrackFactory.NewIdentityStack<BeatData>();
        foreach (BeatData beat in Beats.Items)
        {
            BeatData copy = beat.CloneDeep();
            beatIdRemap[beat.Id] = copy.Id;
            beats.Add(copy);
        }

        var metrics = TrackFactory.NewIdentityStack<MetricValue>();
        foreach (MetricValue value in Metrics.Items)
            metrics.Add(new MetricValue(value.MetricKeyId, value.Value));

        var clone = new SceneData(SceneId.New(), Title, Summary, OnScreen, beats, metrics)
        {
            Notes = Notes,
            Status = Status,
            DraftStatusNudgeDismissed = DraftStatusNudgeDismissed,
            PovCharacterId = PovCharacterId,
            Draft = Draft.CloneDeep(beatIdRemap),
        };
        // Consequences are immutable, so the copy shares them.
        clone.Consequences.AddRange(Consequences.Items.ToList());
        clone.Potentials.AddRange(Potentials.Items.ToList());
        clone.MarkerIds.AddRange(MarkerIds);
        clone.AttachedNoteIds.AddRange(AttachedNoteIds);
        return clone;
    }
}
