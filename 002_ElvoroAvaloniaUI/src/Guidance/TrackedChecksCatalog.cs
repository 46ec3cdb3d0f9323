using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage.Rows;
using Elvoro.VisualCore.Analytics.Diagnostics;

namespace Elvoro.AvaloniaUI.Guidance;

/// <summary>
/// View model for one check kind: its glyph, name, meaning and the
/// severity tint used to colour the glyph.
/// </summary>
public sealed class TrackedCheckKindVm
{
    public TrackedCheckKindVm(TrackedCheckKind kind)
    {
        Glyph = kind.Glyph;
        Label = kind.Label;
        Explanation = kind.Explanation;
        // Severity text, brush and icon are resolved once here. The properties are get-only, so
        // the view never sees a severity change without a new view model.
        SeverityLabel = CoverageSeverityDisplay.Label(kind.Severity);
        SeverityBrush = CoverageSeverityDisplay.Brush(kind.Severity);
        SeverityIcon = CoverageSeverityDisplay.Icon(kind.Severity);
    }

    public string Glyph { get; }
    public string Label { get; }
    public string Explanation { get; }
    public string SeverityLabel { get; }
    public IBrush SeverityBrush { get; }
    public string SeverityIcon { get; }
}

/// <summary>
/// View model for a what-is-tracked family heading and its kinds.
/// </summary>
public sealed class TrackedCheckFamilyVm
{
    public TrackedCheckFamilyVm(TrackedCheckFamily family)
    {
        Title = family.Title;
        Intro = family.Intro;
        // ToList materializes the kinds once, keeping the source order, so the bound list does not
        // re-run the projection on each enumeration.
        Kinds = family.Kinds.Select(kind => new TrackedCheckKindVm(kind)).ToList();
        // Copied from the family, not derived from Kinds.Count, so the two can differ if the
        // family says so.
        HasKinds = family.HasKinds;
    }

    public string Title { get; }
    public string Intro { get; }
    public IReadOnlyList<TrackedCheckKindVm> Kinds { get; }
    public bool HasKinds { get; }
}

/// <summary>
/// The bound, glyph-annotated guide to everything the Coverage panel
/// problems catalog can report. Built from the platform-neutral
/// <see cref="Elvoro.VisualCore.Analytics.Diagnostics.TrackedChecksCatalog"/>.
/// </summary>
public static class TrackedChecksCatalog
{
    /// <summary>
    /// Builds the catalog, in the order the platform-neutral catalog gives.
    /// </summary>
    public static IReadOnlyList<TrackedCheckFamilyVm> BuildFamilies()
    {
        // Each call builds fresh view models and materializes them, keeping the family order of
        // the platform-neutral catalog.
        return Elvoro.VisualCore.Analytics.Diagnostics.TrackedChecksCatalog.BuildFamilies()
            .Select(family => new TrackedCheckFamilyVm(family)).ToList();
    }
}
