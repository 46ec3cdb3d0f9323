namespace Elvoro.VisualCore.Analytics.Timelines;

/// <summary>How an Explore tree entry presents: as a focus card or as a compact connector chip.</summary>
public enum TimelineTreeNodePresentation
{
    /// <summary>
    /// Presentation style of a tree entry.
    /// </summary>
    FocusCard,
    ConnectorChip,
}
