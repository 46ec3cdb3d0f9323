/*
 * Everything a tag's read view binds to: identity and styling, profile and type icons, article
 * blocks and sections, gallery, initial and reverse relationships, backlinks, containment,
 * appearances and thread progression. Several lists come with a matching Has or Show flag the view
 * can bind visibility to, such as GalleryImages with HasGalleryImages and ContainmentBreadcrumbs
 * with ShowContainmentBreadcrumbs.
 */
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.VisualCore.Text;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.TagReading;

public interface ITagReadPresentation
{
    TagId TagId { get; }
    string TagName { get; }
    string TypeName { get; }
    string ColorHex { get; }
    /// <summary>
    /// The profile image, glyph, weight and optional color form one icon set, kept separate from
    /// the IconImage and type-icon set that follows.
    /// </summary>
    ImageAsset? ProfileImage { get; }
    string ProfileGlyph { get; }
    PhosphorWeight ProfileWeight { get; }
    string? ProfileColorHex { get; }
    ImageAsset? IconImage { get; }
    string TypeIconGlyph { get; }
    PhosphorWeight TypeIconWeight { get; }
    string? TypeIconColorHex { get; }
    bool HasProfileImage { get; }
    bool IsPovCharacter { get; }
    IReadOnlyList<object> ArticleBlocks { get; }
    IReadOnlyList<ArticleSectionBlockVm> ArticleSections { get; }
    /// <summary>Resolves a hovered article-link anchor's target tag to a popover preview.</summary>
    Func<Guid?, Guid?, AnnotationHoverItem?> ResolveAnnotationPreview { get; }
    IReadOnlyList<ImageAsset> GalleryImages { get; }
    bool HasGalleryImages { get; }
    IReadOnlyList<InitialRelationshipEntryVm> InitialRelationships { get; }
    bool HasInitialRelationships { get; }
    IReadOnlyList<StoryLinkEntryVm> BacklinkEntries { get; }
    IReadOnlyList<StoryLinkRelationshipGroupVm> ReverseRelationshipGroups { get; }
    IReadOnlyList<BreadcrumbEntryVm> ContainmentBreadcrumbs { get; }
    IReadOnlyList<StoryLinkEntryVm> ContainedEntries { get; }
    IReadOnlyList<AppearanceEntryVm> AppearanceEntries { get; }
    IReadOnlyList<AppearanceRootVm> AppearanceRoots { get; }
    bool HasDuplicateAppearanceTitles { get; }
    /// <summary>
    /// The only settable member here, so the view can toggle whether appearance context is shown.
    /// </summary>
    bool ShowAppearanceContext { get; set; }
    IReadOnlyList<ThreadAppearanceEntryVm> ProgressionEntries { get; }
    bool HasNavigationSection { get; }
    bool HasReferenceSection { get; }
    bool ShowContainmentBreadcrumbs { get; }
    string ContainmentRelationshipText { get; }
    bool HasContainedEntries { get; }
    bool ShowSimpleBacklinks { get; }
    bool HasReverseRelationshipGroups { get; }
    bool HasAppearances { get; }
    bool IsThreadTag { get; }
    bool HasProgressionEntries { get; }
}
