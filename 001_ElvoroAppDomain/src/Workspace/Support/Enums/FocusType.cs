namespace Elvoro.AppDomain.Workspace.Support.Enums;

/// <summary>
/// Defines the two focus types used throughout the timeline system:
/// - <see cref="Choice"/>: A forward-looking decision point where future branches or events diverge.
/// - <see cref="Character"/>: An anchor point tied to a specific character's unique timeline.
/// </summary>
public enum FocusType
{
    /// <summary>
    /// Represents a forward-looking decision point (e.g., "What if we chose path A or path B?").
    /// Displayed as a diamond shape in the UI.
    /// </summary>
    Choice,

    /// <summary>
    /// Represents an anchor point on a character's timeline (e.g., "Alice's perspective on the same event").
    /// Displayed as a rounded rectangle in the UI.
    /// </summary>
    Character
}
