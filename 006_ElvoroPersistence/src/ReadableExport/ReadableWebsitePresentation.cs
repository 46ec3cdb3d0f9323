/*
 * Immutable records that carry the website view of a readable export: the project name, scenes in
 * story order with Markdown text and consequences, tags with article blocks, relationship groups
 * and images, and background notes with their folder path.
 */
using Elvoro.Core.Structures.Numeric;

namespace Elvoro.Persistence.ReadableExport
{
    public sealed record ReadableWebsitePresentation(
        string ProjectName,
        IReadOnlyList<ReadableWebsiteScene> Scenes,
        IReadOnlyList<ReadableWebsiteTag> Tags,
        IReadOnlyList<ReadableWebsiteNote> Notes);

    public sealed record ReadableWebsiteTag(
        string Name,
        string TypeName,
        string ColorHex,
        string IconGlyph,
        SemiFloat IconWeight,
        bool IsPovCharacter,
        ReadableWebsiteImage? ProfileImage,
        ReadableWebsiteImage? IconImage,
        IReadOnlyList<ReadableWebsiteArticleBlock> ArticleBlocks,
        IReadOnlyList<ReadableWebsiteTagLinkGroup> RelationshipGroups,
        IReadOnlyList<ReadableWebsiteImage> Images);

    public sealed record ReadableWebsiteTagLink(string Name, string TypeName, string ColorHex);
    public sealed record ReadableWebsiteTagLinkGroup(
        string Label,
        IReadOnlyList<ReadableWebsiteTagLink> Entries);
    /// <summary>
    /// Markdown is filled only for Body blocks. Other kinds leave it empty and carry their content
    /// in Text.
    /// </summary>
    public sealed record ReadableWebsiteArticleBlock(
        Elvoro.AppDomain.Library.Reading.TagReadArticleBlockKind Kind,
        string Text,
        int Depth,
        string Markdown,
        IReadOnlyList<ReadableWebsiteImage> Images);

    /// <summary>
    /// Path is relative to the archive root, under Assets/Files, and AlternateText already holds
    /// the chosen fallback.
    /// </summary>
    public sealed record ReadableWebsiteImage(string Path, string AlternateText);

    /// <summary>
    /// Outcome is null when the outcome id is unknown, and Subjects holds only resolved tag names.
    /// </summary>
    public sealed record ReadableWebsiteConsequence(
        string? Outcome,
        IReadOnlyList<string> Subjects,
        double? Scale,
        string Text);

    public sealed record ReadableWebsiteScene(
        string Title,
        string Markdown,
        IReadOnlyList<ReadableWebsiteConsequence> Consequences);

    public sealed record ReadableWebsiteNote(
        string Title,
        string Location,
        string Markdown,
        IReadOnlyList<ReadableWebsiteImage> Images);
}
