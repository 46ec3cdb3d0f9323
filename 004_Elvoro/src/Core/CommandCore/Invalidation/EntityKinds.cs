/*
 * Gives each entity kind its own bit in a 64-bit flags enum, so kinds combine with bitwise OR into
 * broad invalidation sets.
 */
namespace Elvoro.Core.CommandCore.Invalidation;

/// <summary>
/// Coarse entity-kind vocabulary used by command dependency declarations.
/// Composite values are allowed for broad invalidations and workspace replacement.
/// </summary>
[Flags]
public enum EntityKinds : ulong
{
    /// <summary>
    /// None is zero, so HasFlag(None) is always true.
    /// </summary>
    None = 0,
    Project = 1UL << 0,
    Scene = 1UL << 1,
    Annotation = 1UL << 2,
    StoryEvent = 1UL << 3,
    Library = 1UL << 4,
    Tag = 1UL << 5,
    Trait = 1UL << 6,
    Workspace = 1UL << 7,
    Focus = 1UL << 8,
    Connection = 1UL << 9,
    Timeline = 1UL << 10,
    Corkboard = 1UL << 11,
    Map = 1UL << 12,
    Asset = 1UL << 13,
    Metric = 1UL << 14,
    Marker = 1UL << 15,
    BetaFeedback = 1UL << 16,
    Usage = 1UL << 17,
    BackgroundNote = 1UL << 18,
    /// <summary>
    /// Sets bits 0 through 18, value 0x7FFFF; a new single kind must be added here too, or
    /// Everything will exclude it.
    /// </summary>
    Everything = Project
        | Scene
        | Annotation
        | StoryEvent
        | Library
        | Tag
        | Trait
        | Workspace
        | Focus
        | Connection
        | Timeline
        | Corkboard
        | Map
        | Asset
        | Metric
        | Marker
        | BetaFeedback
        | Usage
        | BackgroundNote
}
