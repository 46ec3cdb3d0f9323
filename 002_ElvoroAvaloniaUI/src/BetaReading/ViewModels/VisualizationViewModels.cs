/*
 * Holds the records and helpers that the beta-reading charts and feedback rows bind to. Trend
 * lines carry a color swatch, and markers point at a point index. BetaVersionFacts holds
 * per-version facts that BetaVersionIdentity turns into short captions. The two interfaces let
 * shared columns read a row's disposition and reaction state. The identity helpers keep no state,
 * so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Elvoro.AppDomain.BetaReading;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public sealed record BetaTrendLineVm(
    string Label,
    Color Color,
    IReadOnlyList<double?> Scores)
{
    /// <summary>
    /// Built once from Color when the record is created; a with-expression that changes Color keeps
    /// the old brush, because record copies do not rerun initializers.
    /// </summary>
    public IBrush SwatchBrush { get; } = new SolidColorBrush(Color, opacity: 1.0);
}

public sealed record BetaTrendMarkerVm(
    int PointIndex,
    string HoverText,
    Color Color);

public sealed record BetaVersionFacts
{
    public BetaVersionFacts(
        IReadOnlyList<string> fileNames,
        IReadOnlyList<string> readerNames,
        Guid artifactId,
        int responseCount,
        string? packageName = null)
    {
        ArgumentNullException.ThrowIfNull(fileNames);
        ArgumentNullException.ThrowIfNull(readerNames);
        FileNames = fileNames;
        ReaderNames = readerNames;
        ArtifactId = artifactId;
        ResponseCount = responseCount;
        // A blank or whitespace-only name is stored as null; any other name is trimmed, so "
        // Draft 2 " becomes "Draft 2".
        PackageName = string.IsNullOrWhiteSpace(packageName) ? null : packageName.Trim();
    }

    public IReadOnlyList<string> FileNames { get; }

    public IReadOnlyList<string> ReaderNames { get; }

    public Guid ArtifactId { get; }

    public int ResponseCount { get; }

    public string? PackageName { get; }
}

public static class BetaVersionIdentity
{
    private const int MaxLeadFileNames = 2;
    private const int MaxLeadReaderNames = 3;
    private const int ShortPackageIdentifierLength = 8;
    private const string PartSeparator = " · ";
    private const string NameSeparator = ", ";

    /// <summary>
    /// Joins the file and reader counts, so 3 files and 1 reader give "3 files · 1 reader". With
    /// neither, it falls back to the caption built from ArtifactId, not facts.PackageName.
    /// </summary>
    public static string ShortLead(BetaVersionFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var parts = ShortFactParts(facts);
        return parts.Count > 0
            ? string.Join(PartSeparator, parts)
            : PackageName(facts.ArtifactId);
    }

    public static string ShortFacts(BetaVersionFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        return ShortIdentifier(facts.ArtifactId);
    }

    public static string PackageName(Guid artifactId) =>
        "Package " + ShortIdentifier(artifactId);

    private static List<string> ShortFactParts(BetaVersionFacts facts)
    {
        var parts = new List<string>();

        // Exactly one uses the singular; N0 adds the culture's group separator, so 1200 prints as
        // "1,200 files" in en-US.
        if (facts.FileNames.Count > 0)
            parts.Add(facts.FileNames.Count == 1
                ? "1 file"
                : $"{facts.FileNames.Count:N0} files");

        if (facts.ReaderNames.Count > 0)
            parts.Add(facts.ReaderNames.Count == 1
                ? "1 reader"
                : $"{facts.ReaderNames.Count:N0} readers");

        return parts;
    }

    /// <summary>
    /// The "D" format is 8-4-4-4-12 hex digits with hyphens, so the first 8 characters are the
    /// whole first group with no hyphen.
    /// </summary>
    private static string ShortIdentifier(Guid artifactId) =>
        artifactId.ToString("D")[..ShortPackageIdentifierLength];
}

public interface IBetaFeedbackDispositionRow
{
    BetaFeedbackDisposition Disposition { get; }

    bool HasDisposition { get; }

    string DispositionLabel { get; }

    IBrush DispositionBrush { get; }

    System.Windows.Input.ICommand SetDispositionCommand { get; }

    string DispositionNote { get; }

    System.Windows.Input.ICommand SetDispositionNoteCommand { get; }

    /// <summary>
    /// Any non-empty note counts, even whitespace.
    /// </summary>
    bool HasDispositionNote => DispositionNote.Length > 0;

    string DispositionNoteText =>
        "Your note: " + DispositionNote;

    /// <summary>
    /// Shows the note itself when there is one, and otherwise a prompt.
    /// </summary>
    string DispositionTooltip =>
        HasDispositionNote
            ? DispositionNote
            : "Set feedback status";
}

/// <summary>
/// A feedback row that can carry a reader's reaction stamp (a marked passage), read by the shared reader-marks
/// column. Rows that carry no stamp (typed comments) answer None, false and empty strings.
/// </summary>
public interface IBetaFeedbackReaderMarkRow
{
    BetaFeedbackReaction Reaction { get; }

    bool HasReaction { get; }

    string ReactionLabel { get; }

    string ReactionGlyph { get; }
}
