namespace XamlMcp.Protocol;

/// <summary>
/// Parameters for the <c>input</c> method: one pointer, key or text gesture, sent either as
/// routed Avalonia events (<c>routed</c>) or through the window's raw input path (<c>raw</c>).
/// </summary>
public sealed record InputRequest
{
    /// <summary><c>routed</c> (default) or <c>raw</c>.</summary>
    public string Mechanism { get; init; } = "routed";

    /// <summary><c>click</c>, <c>move</c>, <c>wheel</c>, <c>key</c> or <c>type</c>.</summary>
    public string Kind { get; init; } = "";

    /// <summary>Target node; pointer gestures then aim at its centre. Without it, <see cref="X"/>/<see cref="Y"/> in the first root.</summary>
    public NodeRef? Ref { get; init; }

    /// <summary>Root-coordinate x for position-based pointer input.</summary>
    public double? X { get; init; }

    /// <summary>Root-coordinate y for position-based pointer input.</summary>
    public double? Y { get; init; }

    /// <summary><c>left</c> (default), <c>right</c> or <c>middle</c>.</summary>
    public string Button { get; init; } = "left";

    /// <summary>Click count carried by a routed press (2 for a double click).</summary>
    public int ClickCount { get; init; } = 1;

    /// <summary>Horizontal wheel delta.</summary>
    public double DeltaX { get; init; }

    /// <summary>Vertical wheel delta.</summary>
    public double DeltaY { get; init; }

    /// <summary>An Avalonia <c>Key</c> name, e.g. <c>Enter</c>.</summary>
    public string Key { get; init; } = "";

    /// <summary><c>press</c> (default: down then up), <c>down</c> or <c>up</c>.</summary>
    public string Direction { get; init; } = "press";

    /// <summary>Comma-separated modifiers: control, shift, alt, meta.</summary>
    public string Modifiers { get; init; } = "";

    /// <summary>The text a <c>type</c> gesture enters.</summary>
    public string? Text { get; init; }

    /// <summary>Settle briefly and observe any digest in the reply.</summary>
    public ObserveOptionsDto? Observe { get; init; }
}

/// <summary>Result of <c>input</c>: which mechanism ran and the element that received the gesture.</summary>
public sealed record InputResult(
    string Mechanism,
    string Kind,
    string TargetType,
    string? TargetName,
    ChangeDigestDto? Digest = null,
    ObservedSnapshotDto? Snapshot = null);
