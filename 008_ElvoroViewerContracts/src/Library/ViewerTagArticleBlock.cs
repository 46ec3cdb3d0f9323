/*
 * Describes one block of an owner tag's article; record equality compares its array members by
 * reference, not by their contents.
 */
namespace Elvoro.Viewer.Contracts.Library;

public sealed record ViewerTagArticleBlock(
    Guid OwnerTagId,
    int Order,
    ViewerTagArticleBlockKind Kind,
    string Text,
    int Depth,
    ViewerFormatRun[] Runs,
    ViewerTextAnnotation[] Annotations,
    Guid[] ImageAssetIds);
