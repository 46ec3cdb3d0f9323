namespace Elvoro.VisualCore.Map;

/// <summary>
/// One Elsewhere row pre-formatted for display: the <paramref name="SubjectTagId"/> named thing
/// (something you did/hold/set), where it is (or why it's nowhere), and how to jump somewhere that
/// shows it (a card to focus, a scene to open, or somewhere to connect it).
/// </summary>
public sealed record MapTimelineElsewhereEntry(
    Guid SubjectTagId,
    MapTimelineElsewhereReason Reason,
    Guid? LocationTagId = null,
    string LocationName = "",
    string SceneTitle = "",
    Guid? OutcomeId = null,
    string ConnectReason = "");
