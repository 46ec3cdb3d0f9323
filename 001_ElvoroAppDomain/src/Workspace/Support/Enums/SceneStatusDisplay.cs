namespace Elvoro.AppDomain.Workspace.Support.Enums;

/// <summary>Player-facing display strings for <see cref="SceneStatus"/> values.</summary>
public static class SceneStatusDisplay
{
    /// <summary>Returns the player-facing label for <paramref name="status"/>.</summary>
    public static string For(SceneStatus status) => status switch
    {
        SceneStatus.Outline => "Outline",
        SceneStatus.Draft => "Draft",
        SceneStatus.Revised => "Revised",
        SceneStatus.Done => "Done",
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Unhandled SceneStatus value.")
    };
}
