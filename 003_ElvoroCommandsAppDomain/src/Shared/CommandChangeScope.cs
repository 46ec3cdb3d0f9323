using System.Diagnostics.CodeAnalysis;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Shared;

/// <summary>
/// The canonical <see cref="ChangeAspects"/> and <see cref="EntityKinds"/> the command layer declares.
///
/// <see cref="EntityKinds"/> is derived from each entity's domain type, never restated as constructed
/// strings: the kind a view names and the kind a command declares resolve to the same function of the
/// same type.
/// </summary>
public static class CommandChangeScope
{
    /// <summary>Name-keyed registries: rename.</summary>
    public const ChangeAspects RenameAspects = ChangeAspects.Content;

    /// <summary>Order-keyed registries: reorder.</summary>
    public const ChangeAspects ReorderAspects = ChangeAspects.Ordering | ChangeAspects.Layout;

    /// <summary>Every catalog over a registry that composes its keys into one namespace: register and unregister.</summary>
    public const ChangeAspects MembershipAspects = ChangeAspects.Ordering | ChangeAspects.Layout | ChangeAspects.Structure | ChangeAspects.Lifecycle;

    /// <summary>
    /// Kinds are keyed by exact type and looked up by walking base classes only, so an entry for an
    /// interface such as ITagItem matches only when the interface type itself is asked for, never a
    /// class that implements it. Some types map to several kinds at once, such as TagFolder, which
    /// widens every command declared against it.
    /// </summary>
    private static readonly Dictionary<Type, EntityKinds> EntityKindsByType = new()
    {
        [typeof(LibraryManager)] = EntityKinds.Library,
        [typeof(BaseTag)] = EntityKinds.Tag,
        [typeof(TagType)] = EntityKinds.Tag,
        [typeof(TagRegistry)] = EntityKinds.Tag,
        [typeof(TraitKey)] = EntityKinds.Trait,
        [typeof(Trait)] = EntityKinds.Trait,
        [typeof(TagFolder)] = EntityKinds.Library | EntityKinds.Tag | EntityKinds.Trait,
        [typeof(Marker)] = EntityKinds.Marker,
        [typeof(MarkerRegistry)] = EntityKinds.Marker,
        [typeof(MetricKey)] = EntityKinds.Metric,
        [typeof(MetricRegistry)] = EntityKinds.Metric,
        [typeof(Outcome)] = EntityKinds.Library,
        [typeof(OutcomeRegistry)] = EntityKinds.Library,
        [typeof(ImageAsset)] = EntityKinds.Asset,
        [typeof(BackgroundNote)] = EntityKinds.BackgroundNote,
        [typeof(ITagItem)] = EntityKinds.Trait,
        [typeof(ISceneExplore)] = EntityKinds.Scene,
        [typeof(IBackgroundNoteExplore)] = EntityKinds.BackgroundNote,
        [typeof(ILibraryDefinitionExplore)] = EntityKinds.Library | EntityKinds.Metric | EntityKinds.Marker,
        [typeof(TextAnnotation)] = EntityKinds.Annotation,
        [typeof(FormatSpan)] = EntityKinds.Annotation,
        [typeof(DraftComment)] = EntityKinds.Annotation,
        [typeof(WorkspaceManager)] = EntityKinds.Workspace,
        [typeof(Focus)] = EntityKinds.Focus,
        [typeof(FocusConnect)] = EntityKinds.Connection,
        [typeof(Timestamp)] = EntityKinds.Workspace,
        [typeof(SceneData)] = EntityKinds.Scene,
        [typeof(WorkspaceScene)] = EntityKinds.Scene,
        [typeof(PotentialScene)] = EntityKinds.Scene,
        [typeof(BeatData)] = EntityKinds.Scene,
        [typeof(ConsequenceData)] = EntityKinds.Scene | EntityKinds.Connection,
        [typeof(CorkboardManager)] = EntityKinds.Corkboard,
        [typeof(Snippet)] = EntityKinds.Corkboard,
        [typeof(SnippetConnection)] = EntityKinds.Corkboard,
        [typeof(CorkboardBackgroundElement)] = EntityKinds.Corkboard,
        [typeof(MapManager)] = EntityKinds.Map,
        [typeof(MapImage)] = EntityKinds.Map,
        [typeof(LocationPoint)] = EntityKinds.Map,
        [typeof(ProjectManager)] = EntityKinds.Project,
        [typeof(BetaFeedbackManager)] = EntityKinds.BetaFeedback,
    };

    /// <summary>
    /// The kinds a command (or view) declares against for <paramref name="entityType"/>: exactly its
    /// own kind at the first ancestor that has one, so a view naming the builder subclass it listens
    /// on resolves the same kind as the command on its base entity class. A type with no known kind
    /// declares all kinds.
    /// </summary>
    public static EntityKinds ForEntity(Type entityType)
    {
        // A null type would otherwise leave the loop without ever running and silently declare all
        // kinds.
        ArgumentNullException.ThrowIfNull(entityType);

        // The walk stops at the first ancestor that has an entry, so a subclass entry overrides
        // its base class entry rather than merging with it.
        for (var type = entityType; type is not null; type = type.BaseType)
            if (EntityKindsByType.TryGetValue(type, out var kinds))
                return kinds;

        // An unmapped type falls back to every kind, so a new entity type missing from the table
        // refreshes too much, never too little.
        return EntityKinds.Everything;
    }

    /// <summary>The kinds a command (or view) declares against for <typeparamref name="TEntity"/>.</summary>
    public static EntityKinds ForEntity<TEntity>() => EntityKindCache<TEntity>.Kinds;

    /// <summary>
    /// A command's <c>DescribeChanges()</c> body over its own entity type and a fixed aspect set.
    /// </summary>
    public static ChangeSet Describe<TEntity>(ChangeAspects aspects) => ChangeSet.Create(ForEntity<TEntity>(), aspects);

    /// <summary>
    /// The lookup result is cached once per closed generic type by the runtime's static
    /// initialisation, so the table must hold its final contents before any ForEntity&lt;T&gt; is
    /// first called.
    /// </summary>
    private static class EntityKindCache<TEntity>
    {
        internal static readonly EntityKinds Kinds = ForEntity(typeof(TEntity));
    }
}
