using Avalonia.Media.Imaging;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.Core.Ids;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Media.Phosphor;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Reading;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Analytics.Controls.Threads;
using Elvoro.AvaloniaUI.TagReading;
using Elvoro.Rendering.Media.Phosphor;
using Elvoro.VisualCore.Library;
using Elvoro.VisualCore.Text;
using TagRegistry = Elvoro.AppDomain.Library.Tags.TagManager.TagRegistry;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;

/// <summary>
/// Presents one tag, read-only — name, type, icons, article, relationships,
/// containment trail, scene appearances and thread progression, all projected
/// from the tag's read facts.
/// </summary>
public class TagPeekViewModel : ObservableObject, ITagReadPresentation
{
    private readonly TagRegistry? _registry;

    public TagPeekViewModel(BaseTag tag, LibraryManager libraryManager, string? previewName = null,
        string? previewColorHex = null, IReadOnlyList<object>? previewArticleBlocks = null)
        : this(tag, new TagReadFactsProjector(libraryManager).Project(tag), previewName, previewColorHex, previewArticleBlocks, libraryManager.Registry)
    {
    }

    internal TagPeekViewModel(BaseTag tag, TagReadFacts facts, string? previewName = null, string? previewColorHex = null,
        IReadOnlyList<object>? previewArticleBlocks = null, TagRegistry? registry = null)
    {
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentNullException.ThrowIfNull(facts);
        // The facts are projected from a tag id; a mismatch would show one tag's name with another
        // tag's icons, so it fails fast instead.
        if (!facts.TagId.Equals(tag.Id))
            throw new ArgumentException("Read facts must describe the adapted tag.", nameof(facts));
        _registry = registry;

        TagId = facts.TagId;
        // Preview values let an editor show unsaved name, colour and article; null falls back to
        // the stored facts.
        TagName = previewName ?? facts.TagName;
        TypeName = facts.TypeName;
        ColorHex = previewColorHex ?? facts.ColorHex;
        ProfileImage = tag.Profile;
        ProfileGlyph = tag.ProfileGlyph;
        ProfileWeight = Elvoro.AvaloniaUI.Shared.Media.Phosphor.PhosphorGlyphs.ParseWeight(tag.ProfileWeight);
        // Without its own profile colour, the profile icon takes the tag's colour, after any
        // preview colour has been applied.
        ProfileColorHex = tag.ProfileColorHex ?? ColorHex;
        // A deliberately assigned icon wins; otherwise the tag type's own icon.
        IconImage = tag.Icon ?? tag.Type.IconAsset;
        TypeIconGlyph = TagIconLadder.AuthoredGlyph(tag);
        TypeIconWeight = TagIconLadder.Weight(tag);
        TypeIconColorHex = TagIconLadder.ColorHex(tag);
        // Only a character tag with at least one POV scene counts; any other tag type stays false
        // even with a nonzero count.
        IsPovCharacter = tag is Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags.CharacterTag && facts.PovSceneCount > 0;
        IsThreadTag = facts.IsThreadTag;
        ArticleBlocks = previewArticleBlocks ?? TagArticleBlockBuilder.AdaptLayout(facts.ArticleBlocks);
        ArticleSections = TagArticleBlockBuilder.GroupSections(ArticleBlocks);
        GalleryImages = facts.GalleryImages;
        // Without a registry every hover resolves to null. The second argument is ignored, and
        // only the first id is looked up as a tag.
        ResolveAnnotationPreview = registry is null
            ? static (_, _) => null
            : (id, _) => id is { } guid
                ? Elvoro.AppDomain.Library.Reading.AnnotationHoverPreviewResolver.Resolve(registry, null, new TagId(guid), null)
                : null;
        // Each link looks up its live tag four times for icon data; a tag missing from the
        // registry gets null images, null glyph and colour, and the Regular weight.
        BacklinkEntries = Enumerable.Select(facts.Backlinks, ToEntry).ToList();
        InitialRelationships = Enumerable.Select(facts.InitialRelationships,
            relationship => new InitialRelationshipEntryVm(ToEntry(relationship.Target), relationship.Score)).ToList();
        RelationshipGroups = Enumerable.Select(facts.RelationshipGroups, ToGroup).ToList();
        ReverseRelationshipGroups = Enumerable.Select(facts.ReverseRelationshipGroups, ToGroup).ToList();
        ContainmentBreadcrumbs = Enumerable.Select(facts.ContainmentBreadcrumbs,
            breadcrumb => new BreadcrumbEntryVm(breadcrumb.Name, breadcrumb.TypeName, breadcrumb.ColorHex,
                breadcrumb.IsCurrent, breadcrumb.TagId, IconImageFor(breadcrumb.TagId),
                IconGlyphFor(breadcrumb.TagId), IconWeightFor(breadcrumb.TagId), IconColorHexFor(breadcrumb.TagId))).ToList();
        ContainedEntries = Enumerable.Select(facts.ContainedTags, ToEntry).ToList();
        AppearanceEntries = Enumerable.Select(facts.Appearances,
            appearance => new AppearanceEntryVm(appearance.SceneIndex, appearance.SceneTitle,
                appearance.AuthoredAncestors, appearance.BeatTitles, sceneId: appearance.SceneId)).ToList();
        // Built from the flat rows in their given order, so the roots and
        // every child level inherit that order — nothing re-sorted here.
        AppearanceRoots = AppearanceRootVm.Create(AppearanceEntries);
        ProgressionEntries = Enumerable.Select(facts.Progression,
            entry => new ThreadAppearanceEntryVm(entry.SceneIndex, entry.SceneTitle,
                entry.RoleBeats.Select(static beat => beat.BeatTitle).ToList(),
                entry.RoleBeats.Select(static beat => ThreadRoleVisuals.Label(beat.Role)).ToList(),
                entry.SceneId)).ToList();

        HasBacklinks = BacklinkEntries.Count > 0;
        HasInitialRelationships = InitialRelationships.Count > 0;
        HasRelationshipGroups = RelationshipGroups.Count > 0;
        HasReverseRelationshipGroups = ReverseRelationshipGroups.Count > 0;
        // The trail earns a strip only when it has height: a root tag's empty
        // single-crumb path says nothing, so the tag sits beside the description
        // alone. The copy leans on the breadcrumb for depth — the containing
        // tag is the only relationship the strip doesn't already show.
        ShowContainmentBreadcrumbs = ContainmentBreadcrumbs.Count >= 2;
        // Index ^2 is the crumb just before self, the direct container. For a trail Root, City,
        // Tavern, the text reads "Inside City".
        ContainmentRelationshipText = ShowContainmentBreadcrumbs
            ? $"Inside {ContainmentBreadcrumbs[^2].Name}"
            : string.Empty;
        HasContainedEntries = ContainedEntries.Count > 0;
        HasAppearances = AppearanceEntries.Count > 0;
        // Titles (not slugs/indexes) are the user-facing identity: two scenes
        // named the same read as the same plot point, so tag-only rows then
        // need the persistent ladder spine. Computed once per peek refresh,
        // so it updates with the rows.
        HasDuplicateAppearanceTitles = SceneContextLabel.HasDuplicateTitles(
            AppearanceEntries.Select(static entry => entry.SceneTitle));
        HasProgressionEntries = ProgressionEntries.Count > 0;
    }

    public TagId TagId { get; }
    public string TagName { get; }
    public string TypeName { get; }
    public string ColorHex { get; }
    public ImageAsset? ProfileImage { get; }
    public string? ProfileGlyph { get; }
    public PhosphorWeight ProfileWeight { get; }
    public string ProfileColorHex { get; }
    public ImageAsset? IconImage { get; }
    public string? TypeIconGlyph { get; }
    public PhosphorWeight TypeIconWeight { get; }
    public string? TypeIconColorHex { get; }
    public bool HasProfileImage => ProfileImage is not null || ProfileGlyph is not null;

    /// <summary>
    /// With no registry every lookup is null, so all link and breadcrumb icons fall back to their
    /// empty values.
    /// </summary>
    private BaseTag? FindTag(TagId tagId) => _registry?.FindTag(tagId);

    /// <summary>Link / containment-breadcrumb icon for a tag id: the live
    /// tag's icon, else its type's icon.</summary>
    private ImageAsset? IconImageFor(TagId tagId) => FindTag(tagId) is { } tag ? tag.Icon ?? tag.Type.IconAsset : null;
    private string? IconGlyphFor(TagId tagId) => FindTag(tagId) is { } tag ? TagIconLadder.AuthoredGlyph(tag) : null;
    private PhosphorWeight IconWeightFor(TagId tagId) => FindTag(tagId) is { } tag ? TagIconLadder.Weight(tag) : PhosphorWeight.Regular;
    private string? IconColorHexFor(TagId tagId) => FindTag(tagId) is { } tag ? TagIconLadder.ColorHex(tag) : null;

    private StoryLinkEntryVm ToEntry(TagReadLink link) =>
        new StoryLinkEntryVm(link.Name, link.TypeName, link.ColorHex, link.TagId, IconImageFor(link.TagId),
            IconGlyphFor(link.TagId), IconWeightFor(link.TagId), IconColorHexFor(link.TagId));

    private StoryLinkRelationshipGroupVm ToGroup(TagReadRelationshipGroup group) =>
        new StoryLinkRelationshipGroupVm(group.Label, Enumerable.Select(group.Entries, ToEntry).ToList());

    /// <summary>Locked-in story analysis has a POV scene for this character.</summary>
    public bool IsPovCharacter { get; }

    /// <summary>The tag's article document in authored order.
    /// <see cref="ArticleSections"/> is the same blocks grouped by reader
    /// sections.</summary>
    public IReadOnlyList<object> ArticleBlocks { get; }

    public IReadOnlyList<ArticleSectionBlockVm> ArticleSections { get; }

    /// <summary>Resolve an annotation card's linked tag for the read peek
    /// hover preview; null without a registry or a tag id.</summary>
    public Func<Guid?, Guid?, AnnotationHoverItem?> ResolveAnnotationPreview { get; }

    /// <summary>Gallery images of the tag's article.</summary>
    public IReadOnlyList<ImageAsset> GalleryImages { get; }
    /// <summary>
    /// Every Has flag below is fixed at construction, because the lists never change after it; only
    /// ShowAppearanceContext raises change notifications.
    /// </summary>
    public bool HasGalleryImages => GalleryImages.Count > 0;
    public IReadOnlyList<StoryLinkEntryVm> BacklinkEntries { get; }
    public IReadOnlyList<InitialRelationshipEntryVm> InitialRelationships { get; }
    public IReadOnlyList<StoryLinkRelationshipGroupVm> RelationshipGroups { get; }
    public IReadOnlyList<StoryLinkRelationshipGroupVm> ReverseRelationshipGroups { get; }
    /// <summary>The focused tag's containment root→…→self trail.</summary>
    public IReadOnlyList<BreadcrumbEntryVm> ContainmentBreadcrumbs { get; }
    public IReadOnlyList<StoryLinkEntryVm> ContainedEntries { get; }
    public IReadOnlyList<AppearanceEntryVm> AppearanceEntries { get; }
    /// <summary>Top-level (first) authored ancestors with their nested
    /// deeper-level entries — the chip + expander every tag type shares.</summary>
    public IReadOnlyList<AppearanceRootVm> AppearanceRoots { get; }
    /// <summary>True when at least two appearance rows share a scene title, so
    /// tag-only rows pin a parent-path spine — any tag (a character's
    /// locations, a location's characters…) that would otherwise repeat a
    /// title reads with its locator. Unique titles need no spine.</summary>
    public bool HasDuplicateAppearanceTitles { get; }

    private bool _showAppearanceContext;
    /// <summary>Detailed-mode state for the tag appearance rail.</summary>
    public bool ShowAppearanceContext
    {
        get => _showAppearanceContext;
        set => SetProperty(ref _showAppearanceContext, value);
    }
    public IReadOnlyList<ThreadAppearanceEntryVm> ProgressionEntries { get; }

    public bool HasBacklinks { get; }
    public bool HasInitialRelationships { get; }
    public bool HasRelationshipGroups { get; }
    public bool HasReverseRelationshipGroups { get; }
    public bool ShowContainmentBreadcrumbs { get; }
    /// <summary>The containment trail's title line: what this tag lives inside
    /// (its closest ancestor — breadcrumbs carry the rest) — empty when the
    /// tag is a root.</summary>
    public string ContainmentRelationshipText { get; }
    public bool HasContainedEntries { get; }
    public bool HasAppearances { get; }
    public bool IsThreadTag { get; }
    public bool HasProgressionEntries { get; }

    /// <summary>
    /// The navigation section shows when there is either a trail of two or more crumbs or any
    /// contained tag.
    /// </summary>
    public bool HasNavigationSection => ShowContainmentBreadcrumbs || HasContainedEntries;
    public bool HasReferenceSection => HasReverseRelationshipGroups || HasBacklinks;
    /// <summary>Flat containing-tags list, shown only for tags that don't
    /// carry the richer relationship sections.</summary>
    public bool ShowSimpleBacklinks => HasBacklinks && !HasReverseRelationshipGroups;
}
