using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Elvoro.AvaloniaUI.SceneReading;

/// <summary>
/// Draft's saved font text -> the font the pane draws the scene in.
/// The text is either a single family name or a fallback list, which Avalonia's
/// FontFamily parses natively, so it is handed over trimmed. Empty, blank or missing
/// text falls back to <c>FontFamily.Default</c>.
/// </summary>
public sealed class DraftFontFamilyConverter : IValueConverter
{
    public static readonly DraftFontFamilyConverter Instance = new();

    /// <summary>
    /// Whitespace-only or non-string input gives FontFamily.Default; otherwise surrounding spaces
    /// are trimmed so " Georgia " and "Georgia" give the same family.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string s && !string.IsNullOrWhiteSpace(s)
            ? new FontFamily(s.Trim())
            : FontFamily.Default;

    /// <summary>
    /// Only meant for one-way bindings; a two-way binding would throw here on write-back.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("DraftFontFamilyConverter is one-way.");
}
