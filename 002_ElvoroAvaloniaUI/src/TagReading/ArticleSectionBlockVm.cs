/*
 * Holds a read-only list of untyped blocks as one immutable record.
 */
namespace Elvoro.AvaloniaUI.TagReading
{
    using System.Collections.Generic;

    /// <summary>
    /// Record equality calls the list's own Equals, not an item-by-item comparison.
    /// </summary>
    public sealed record ArticleSectionBlockVm(IReadOnlyList<object> Blocks);
}
