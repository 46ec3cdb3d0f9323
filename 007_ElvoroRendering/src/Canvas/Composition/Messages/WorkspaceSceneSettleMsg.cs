namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>
/// One animated settle transition toward committed geometry. From-ghosts carry the snapshot;
/// to-items carry the committed target the scene animates toward. Retargeting replaces the
/// whole message.
/// </summary>
public sealed record WorkspaceSceneSettleMsg(
    IReadOnlyList<SceneSettleItemTarget> Items,
    IReadOnlyList<SceneSettleBlankTarget> Blanks,
    long StartTicks,
    long DurationTicks);
