namespace Elvoro.AppDomain.Workspace.Items.Scenes.Data;

/// <summary>The scene's role in this arc.</summary>
public enum ThreadRole
{
    /// <summary>
    /// Plant and Payoff mark the two ends of an arc; Reveal and Misdirect fall between them.
    /// </summary>
    Plant,
    Reveal,
    Misdirect,
    Payoff
}
