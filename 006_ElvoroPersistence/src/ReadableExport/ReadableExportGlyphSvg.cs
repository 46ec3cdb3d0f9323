namespace Elvoro.Persistence.ReadableExport;

/// <summary>
/// One icon as inline SVG: its view box and a single path, filled by the caller.
/// </summary>
internal sealed record ReadableExportGlyph(string ViewBox, string PathData);

/// <summary>
/// The icons the standalone HTML export can draw without fonts: the section icons. Any other
/// glyph name resolves to null and the page shows its plain fallback (a coloured dot for tags).
/// The weight is accepted for the callers' sake; these outline icons have one weight.
/// </summary>
internal static class ReadableExportGlyphSvg
{
    private const string ViewBox = "0 0 24 24";

    private static readonly Dictionary<string, ReadableExportGlyph> Glyphs = new(StringComparer.Ordinal)
    {
        // A page with a folded corner and three text lines.
        ["file-text"] = new(ViewBox,
            "M6 2h8l6 6v13a1 1 0 0 1-1 1H6a1 1 0 0 1-1-1V3a1 1 0 0 1 1-1zm7 1.5V9h5.5L13 3.5z" +
            "M8 12v1.5h8V12H8zm0 3v1.5h8V15H8zm0 3v1.5h5V18H8z"),
        // A square note with a turned-down corner.
        ["note"] = new(ViewBox,
            "M4 4h16v10l-6 6H4V4zm2 2v12h7v-5h5V6H6zm9 9v2.2l2.2-2.2H15z" +
            "M8 8h8v1.5H8V8zm0 3h5v1.5H8V11z"),
    };

    internal static ReadableExportGlyph? Resolve(string? glyphName, string? weightName)
    {
        _ = weightName;
        return string.IsNullOrWhiteSpace(glyphName) ? null : Glyphs.GetValueOrDefault(glyphName);
    }
}
