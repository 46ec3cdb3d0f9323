namespace XamlMcp.Protocol;

/// <summary>
/// How a mutating request observes its effect: settle for a short window, then report the
/// change digest and, when asked, a snapshot of the tree after the change.
/// </summary>
public sealed record ObserveOptionsDto
{
    /// <summary>False runs the mutation without settling and without digest or snapshot.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// The settle window in milliseconds; null uses <see cref="ProtocolObserveRules.DefaultSettleMs"/>.
    /// Clamped to [0, <see cref="ProtocolObserveRules.MaxSettleMs"/>].
    /// </summary>
    public int? SettleMs { get; init; }

    /// <summary><c>none</c> (default), <c>targetSubtree</c> or <c>window</c>.</summary>
    public string? Snapshot { get; init; } = ProtocolObserveRules.DefaultSnapshot;

    /// <summary>Render each root before and after and report the roots whose pixels changed.</summary>
    public bool PixelHash { get; init; }
}
