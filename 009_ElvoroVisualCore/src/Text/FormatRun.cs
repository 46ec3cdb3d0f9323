namespace Elvoro.VisualCore.Text;

public record struct FormatRun(FormatKind Kind, int Start, int Length, int IndentLevel)
{
    /// <summary>
    /// Exclusive end: a run covers Start through End - 1.
    /// </summary>
    public int End => Start + Length;

    /// <summary>
    /// The authored colour for a <see cref="FormatKind.TextColor"/> or <see cref="FormatKind.Highlight"/>
    /// run. Null means "no value".
    /// </summary>
    public string? ColorHex { get; init; }
}
