namespace Elvoro.AppDomain.Library.Reading;

/// <summary>
/// The kind of block a tag's reading article is built from.
/// </summary>
public enum TagReadArticleBlockKind
{
    /// <summary>
    /// Blocks render in list order; Placeholder stands in where a field has no content yet.
    /// </summary>
    SectionHeading,
    FieldHeading,
    Body,
    Divider,
    Placeholder
}
