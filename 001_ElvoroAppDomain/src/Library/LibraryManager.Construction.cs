/*
 * Wires a library from roots and registries that are already built. Every root and registry
 * argument except the three scene positions is checked for null before it is stored, and any null
 * throws before the object is usable. The scene positions are stored together through
 * SetScenePositions. The command manager, asset track, query cache and trait filter presets are
 * never taken from the caller; each is created new here.
 */
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.Graph;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.AppDomain.Library
{
    public partial class LibraryManager
    {
        /// <summary>
        /// Takes every root and registry as given, with no default content and no syncing: the
        /// public constructor seeds and syncs a new library, a load or a clone passes its own state.
        /// The asset track starts empty; callers restore or copy assets afterwards.
        /// </summary>
        public LibraryManager(
            TagRegistry registry,
            IdentityTrack<TagFolder> tags,
            TraitKeyFolder traitRoot,
            SceneFolder storyScenePosition,
            SceneFolder offScreenScenePosition,
            SceneFolder potentialScenePosition,
            BackgroundNoteFolder backgroundNoteRoot,
            AssetFolder imageAssetRoot,
            AssetFolder iconAssetRoot,
            LibraryDefinitionFolder metricRoot,
            LibraryDefinitionFolder markerRoot,
            LibraryDefinitionFolder outcomeRoot,
            MetricRegistry metricRegistry,
            MarkerRegistry markerRegistry,
            OutcomeRegistry outcomeRegistry,
            IMutationEvents mutationEvents,
            ProjectQuarantine? quarantine)
        {
            // Checked first: the same events object is handed to the command manager and the query
            // cache below, so a null stops construction before either is built.
            _mutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
            Registry = registry ?? throw new ArgumentNullException(nameof(registry));
            Tags = tags ?? throw new ArgumentNullException(nameof(tags));
            TraitRoot = traitRoot ?? throw new ArgumentNullException(nameof(traitRoot));
            // The three scene roots get no null check here and are stored together through
            // SetScenePositions instead of one property at a time.
            SetScenePositions(storyScenePosition, offScreenScenePosition, potentialScenePosition);
            BackgroundNoteRoot = backgroundNoteRoot ?? throw new ArgumentNullException(nameof(backgroundNoteRoot));
            ImageAssetRoot = imageAssetRoot ?? throw new ArgumentNullException(nameof(imageAssetRoot));
            IconAssetRoot = iconAssetRoot ?? throw new ArgumentNullException(nameof(iconAssetRoot));
            MetricRoot = metricRoot ?? throw new ArgumentNullException(nameof(metricRoot));
            MarkerRoot = markerRoot ?? throw new ArgumentNullException(nameof(markerRoot));
            OutcomeRoot = outcomeRoot ?? throw new ArgumentNullException(nameof(outcomeRoot));
            MetricRegistry = metricRegistry ?? throw new ArgumentNullException(nameof(metricRegistry));
            MarkerRegistry = markerRegistry ?? throw new ArgumentNullException(nameof(markerRegistry));
            OutcomeRegistry = outcomeRegistry ?? throw new ArgumentNullException(nameof(outcomeRegistry));
            // Like the other managers, a library given no quarantine gets its own.
            CommandManager = new CommandManager(mutationEvents, quarantine ?? new ProjectQuarantine());
            Assets = TrackFactory.NewIdentityStack<ImageAsset>();
            // Built on the same mutation events object as the command manager, so both are tied to
            // one event source.
            QueryCache = new LibraryQueryCache(mutationEvents);
            // Trait filter presets are not among the arguments, so a load or a clone gets a new
            // registry and must fill it itself to keep any presets.
            TraitFilterPresets = new TraitFilterPresetRegistry();
        }
    }
}
