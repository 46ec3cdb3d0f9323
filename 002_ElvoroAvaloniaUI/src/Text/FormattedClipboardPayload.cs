using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia.Input;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.Text;

/// <summary>Wire shape of the internal formatted-text clipboard payload, transported as a string.
/// Deserialization yields null for malformed or unusable text (missing text body or run list),
/// which callers treat as "no internal payload".</summary>
public sealed record FormattedClipboardPayload(string Text, IReadOnlyList<FormattedClipboardPayload.RunData> Runs)
{
    /// <summary>
    /// Format id of the application-specific clipboard entry; paste looks it up under this name.
    /// </summary>
    public const string ClipboardFormat = "elvoro.formatted-text";

    public static readonly DataFormat<string> DataFormat =
        Avalonia.Input.DataFormat.CreateStringApplicationFormat(ClipboardFormat);

    public sealed record RunData(
        FormatKind Kind,
        int Start,
        int Length,
        int IndentLevel,
        string? ColorHex = null);

    public static string Serialize(string text, IReadOnlyList<FormatRun> runs) =>
        JsonSerializer.Serialize(new FormattedClipboardPayload(
            text,
            runs.Select(run => new RunData(run.Kind, run.Start, run.Length, run.IndentLevel, run.ColorHex)).ToList()));

    public static FormattedClipboardPayload? Deserialize(string json)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<FormattedClipboardPayload>(json);
            // Null text or run list means the JSON lacked those members, so the payload is
            // rejected.
            return payload is not null && payload.Text is not null && payload.Runs is not null ? payload : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Run positions are copied as stored, not checked against the text length.
    /// </summary>
    public IReadOnlyList<FormatRun> ToRuns() =>
        Runs.Select(run => new FormatRun(run.Kind, run.Start, run.Length, run.IndentLevel) { ColorHex = run.ColorHex })
            .ToList();
}
