namespace Elvoro.VisualCore.Color;

/// <summary>
/// The fixed colour rotation of the workspace: new foci take these body colours in turn, and
/// timestamp bands stripe through them by position. Each entry is a body fill and its lighter
/// hover highlight.
/// </summary>
public static class WorkspaceColorRotation
{
    public static IReadOnlyList<(string Body, string Highlight)> Entries { get; } =
    [
        ("#54287F", "#724C9F"),
        ("#1F5F8B", "#3D7DA9"),
        ("#1F7A5C", "#3D987A"),
        ("#8B5A1F", "#A9783D"),
        ("#8B2F3C", "#A94D5A"),
        ("#2F6F7A", "#4D8D98"),
        ("#6B4A8B", "#8968A9"),
        ("#5A6B2F", "#78894D"),
    ];

    /// <summary>
    /// The body colours of <see cref="Entries"/>, in the same order.
    /// </summary>
    public static IReadOnlyList<RgbaColor> BodyColors { get; } =
        Entries.Select(entry => RgbaColor.ParseOr(entry.Body, default)).ToArray();
}
