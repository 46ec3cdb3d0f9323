namespace Elvoro.Core.CommandCore.Invalidation;

/// <summary>
/// Aspect vocabulary used by command dependency declarations.
/// Aspects describe what changed inside an entity kind; they do not decide invalidation strategy.
/// </summary>
[Flags]
public enum ChangeAspects
{
    /// <summary>
    /// Aspects are single bits meant to be combined.
    /// </summary>
    None = 0,
    DraftText = 1 << 0,
    Content = 1 << 1,
    Metadata = 1 << 2,
    Structure = 1 << 3,
    Ordering = 1 << 4,
    Layout = 1 << 5,
    Association = 1 << 6,
    Lifecycle = 1 << 7,
    /// <summary>
    /// Must list every aspect bit, including any added later.
    /// </summary>
    Everything = DraftText
        | Content
        | Metadata
        | Structure
        | Ordering
        | Layout
        | Association
        | Lifecycle
}
