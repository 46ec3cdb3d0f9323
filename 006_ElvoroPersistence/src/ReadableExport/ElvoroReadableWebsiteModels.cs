/*
 * Immutable records that hold the data for a readable website export: tags with article blocks,
 * grouped tag links, optional profile and icon images and a gallery, and notes with markdown and
 * images.
 */
using Elvoro.AppDomain.Library.Reading;

namespace Elvoro.Persistence.ReadableExport;

public sealed record ReadableWebsiteArticleBlock(
    TagReadArticleBlockKind Kind,
    string Text,
    int Depth,
    string Markdown,
    IReadOnlyList<ReadableWebsiteImage> Images);

public sealed record ReadableWebsiteTagLink(
    string Name,
    string TypeName,
    string ColorHex);

public sealed record ReadableWebsiteTagLinkGroup(
    string Label,
    IReadOnlyList<ReadableWebsiteTagLink> Entries);

/// <summary>
/// ProfileImage and IconImage may be null, while ArticleBlocks, LinkGroups and Gallery are declared
/// as non-nullable lists.
/// </summary>
public sealed record ReadableWebsiteTag(
    string Name,
    string TypeName,
    string ColorHex,
    string IconGlyph,
    string IconWeight,
    bool IsPovCharacter,
    ReadableWebsiteImage? ProfileImage,
    ReadableWebsiteImage? IconImage,
    IReadOnlyList<ReadableWebsiteArticleBlock> ArticleBlocks,
    IReadOnlyList<ReadableWebsiteTagLinkGroup> LinkGroups,
    IReadOnlyList<ReadableWebsiteImage> Gallery);

/// <summary>
/// FolderPath is kept as a plain string alongside Title.
/// </summary>
public sealed record ReadableWebsiteNote(
    string Title,
    string FolderPath,
    string Markdown,
    IReadOnlyList<ReadableWebsiteImage> Images);
