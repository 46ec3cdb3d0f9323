using Elvoro.Core.Ids;

namespace Elvoro.AppDomain.Library.Reading;

/// <summary>
/// A tag-link hotspot inside an article block: the tag it references and the
/// [start,length) character range within the block's text.
/// </summary>
public sealed record TagReadAnnotation(TagId TagId, int Start, int Length);
