namespace Elvoro.AppDomain.Workspace.Support.Enums;

/// <summary>
/// The two rings of the timestamp hierarchy.
/// </summary>
public enum WorkspaceTimestampArea
{
    /// <summary>The central manuscript story.</summary>
    Story,

    /// <summary>Research material — currently a lane inside a <see cref="Story"/>.</summary>
    Background
}
