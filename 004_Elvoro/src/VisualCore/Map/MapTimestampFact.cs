namespace Elvoro.VisualCore.Map;

/// <summary>
/// Framework-free facts about one parsed timestamp in a scene script.
/// </summary>
public sealed record MapTimestampFact(int Start, int Length, string Text);
