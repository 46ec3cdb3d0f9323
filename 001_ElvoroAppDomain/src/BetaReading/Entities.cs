/*
 * Defines the beta-feedback domain values: a sheet unit that converts to and from a short text
 * key, a named feedback group that checks its input, and an immutable import receipt that holds
 * one package's reader contributions along with its annotations, answers and favorites. Every
 * receipt method that returns a changed copy calls the full constructor again. That means each
 * copy is normalized the same way: contributions are restamped with the group id, reader names are
 * rebuilt, and file names are reduced.
 */
namespace Elvoro.AppDomain.BetaReading;

/// <summary>
/// FolderDepth only matters for FoldersAtDepth; the two fixed units always carry 0.
/// </summary>
public readonly record struct BetaFeedbackSheetUnit(
    BetaFeedbackSheetUnitKind Kind,
    int FolderDepth)
{
    public static BetaFeedbackSheetUnit EveryScene { get; } =
        new BetaFeedbackSheetUnit(BetaFeedbackSheetUnitKind.EveryScene, 0);

    public static BetaFeedbackSheetUnit AtDepth(int folderDepth)
    {
        // A depth of 0 is accepted; only negative depths throw.
        ArgumentOutOfRangeException.ThrowIfNegative(folderDepth);
        return new BetaFeedbackSheetUnit(BetaFeedbackSheetUnitKind.FoldersAtDepth, folderDepth);
    }

    /// <summary>Legacy exact-folder choice.</summary>
    public static BetaFeedbackSheetUnit EveryFolder { get; } =
        new BetaFeedbackSheetUnit(BetaFeedbackSheetUnitKind.EveryFolder, 0);

    /// <summary>Stable machine-readable preference/export key, independent of display copy.</summary>
    public string LevelKey => Kind switch
    {
        BetaFeedbackSheetUnitKind.EveryScene => "scene",
        BetaFeedbackSheetUnitKind.FoldersAtDepth => $"layer:{FolderDepth}",
        BetaFeedbackSheetUnitKind.EveryFolder => "legacy:every-folder",
        _ => throw new ArgumentOutOfRangeException(nameof(Kind), Kind, "Unhandled beta-feedback sheet unit.")
    };

    /// <summary>
    /// Reverses LevelKey for "scene" and "layer:N" only; "legacy:every-folder" returns false. The
    /// match ignores case, so "LAYER:3" parses to AtDepth(3). "layer:-1" and "layer:x" fail.
    /// </summary>
    public static bool TryParseLevelKey(string? value, out BetaFeedbackSheetUnit unit)
    {
        // The out value is set before any check, so every failed parse leaves it as EveryScene.
        unit = EveryScene;
        // Only this check trims; " layer:2" fails because StartsWith sees the leading space.
        if (string.Equals(value?.Trim(), "scene", StringComparison.OrdinalIgnoreCase))
            return true;
        if (value is null || !value.StartsWith("layer:", StringComparison.OrdinalIgnoreCase))
            return false;
        if (int.TryParse(value["layer:".Length..], out int folderDepth) && folderDepth >= 0)
        {
            unit = AtDepth(folderDepth);
            return unit.Kind == BetaFeedbackSheetUnitKind.FoldersAtDepth;
        }
        return false;
    }
}

/// <summary>
/// The id must not be Guid.Empty and the name must not be blank; the name is stored trimmed.
/// </summary>
public sealed record BetaFeedbackGroup
{
    public BetaFeedbackGroup(Guid id, string name)
    {
        if (id == Guid.Empty)
            throw new ArgumentException("A feedback group id cannot be empty.", nameof(id));
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A feedback group name is required.", nameof(name));

        Id = id;
        Name = name.Trim();
    }

    public Guid Id { get; }

    public string Name { get; }
}

public sealed record BetaFeedbackImportReceipt
{
    public BetaFeedbackImportReceipt(
        Guid receiptId,
        Guid feedbackGroupId,
        string displayFileName,
        DateTimeOffset importedAtUtc,
        IReadOnlyList<BetaFeedbackEntry> contributions,
        BetaFeedbackImportReport? report = null,
        IReadOnlyList<BetaFeedbackReaderAnnotation>? annotations = null,
        IReadOnlyList<BetaFeedbackQuestionAnswer>? questionAnswers = null,
        string? packageName = null,
        IReadOnlyList<BetaFeedbackReaderFavorite>? favorites = null)
    {
        // The receipt id is checked, but the group id is not, so Guid.Empty is accepted there.
        if (receiptId == Guid.Empty)
            throw new ArgumentException("An import receipt id cannot be empty.", nameof(receiptId));
        ArgumentNullException.ThrowIfNull(contributions);

        ReceiptId = receiptId;
        FeedbackGroupId = feedbackGroupId;
        DisplayFileName = SafeDisplayFileName(displayFileName);
        ImportedAtUtc = importedAtUtc.ToUniversalTime();
        Report = report;
        // Missing lists become empty arrays, so these properties are never null.
        Annotations = annotations ?? [];
        QuestionAnswers = questionAnswers ?? [];
        Favorites = favorites ?? [];
        PackageName = NormalizePackageName(packageName);
        // Every contribution is copied with this receipt's group id, whatever group it carried
        // before.
        Contributions = contributions
            .Select(entry => entry with { FeedbackGroupId = feedbackGroupId })
            .ToArray();
        // Names are trimmed, blanks are dropped, and duplicates that differ only by case collapse
        // to the first seen, then the list is sorted. For example, "Ana ", "ana", "" gives
        // ["Ana"].
        ReaderNames = Contributions
            .Select(entry => entry.ReaderName.Trim())
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public Guid ReceiptId { get; }

    public Guid FeedbackGroupId { get; }

    public string DisplayFileName { get; }

    /// <summary>The package name, reduced to a file name, when one was given.</summary>
    public string? PackageName { get; }

    public DateTimeOffset ImportedAtUtc { get; }

    public IReadOnlyList<string> ReaderNames { get; }

    public IReadOnlyList<BetaFeedbackEntry> Contributions { get; }

    public BetaFeedbackImportReport? Report { get; }

    public IReadOnlyList<BetaFeedbackReaderAnnotation> Annotations { get; }

    public IReadOnlyList<BetaFeedbackQuestionAnswer> QuestionAnswers { get; }

    public IReadOnlyList<BetaFeedbackReaderFavorite> Favorites { get; }

    /// <summary>
    /// True only when a report exists and that report has findings.
    /// </summary>
    public bool HasReport => Report?.HasFindings == true;

    /// <summary>
    /// The constructor stamps the new group id onto every contribution as well as the receipt.
    /// </summary>
    public BetaFeedbackImportReceipt MoveToGroup(Guid feedbackGroupId)
    {
        return new BetaFeedbackImportReceipt(
            ReceiptId,
            feedbackGroupId,
            DisplayFileName,
            ImportedAtUtc,
            Contributions,
            Report,
            Annotations,
            QuestionAnswers,
            PackageName,
            Favorites);
    }

    /// <summary>
    /// The indexes are positions in Contributions. Duplicates and out-of-range values have no
    /// effect. For example, {0, 2} over three entries retargets the first and third.
    /// </summary>
    public BetaFeedbackImportReceipt WithRetargetedContributions(IReadOnlyCollection<int> indexes, Guid targetId)
    {
        ArgumentNullException.ThrowIfNull(indexes);
        HashSet<int> moved = [.. indexes];
        BetaFeedbackEntry[] updated = Contributions
            .Select((entry, index) => moved.Contains(index) ? entry with { TargetId = targetId } : entry)
            .ToArray();
        return new BetaFeedbackImportReceipt(
            ReceiptId,
            FeedbackGroupId,
            DisplayFileName,
            ImportedAtUtc,
            updated,
            Report,
            Annotations,
            QuestionAnswers,
            PackageName,
            Favorites);
    }

    /// <summary>
    /// The new entries are restamped with this receipt's group id, and ReaderNames is recomputed
    /// from them.
    /// </summary>
    public BetaFeedbackImportReceipt WithContributions(IReadOnlyList<BetaFeedbackEntry> contributions)
    {
        return new BetaFeedbackImportReceipt(
            ReceiptId,
            FeedbackGroupId,
            DisplayFileName,
            ImportedAtUtc,
            contributions,
            Report,
            Annotations,
            QuestionAnswers,
            PackageName,
            Favorites);
    }

    /// <summary>Renames the package while keeping every reader entry; blank clears the package name.</summary>
    public BetaFeedbackImportReceipt WithPackageName(string? packageName)
    {
        return new BetaFeedbackImportReceipt(
            ReceiptId,
            FeedbackGroupId,
            DisplayFileName,
            ImportedAtUtc,
            Contributions,
            Report,
            Annotations,
            QuestionAnswers,
            packageName,
            Favorites);
    }

    /// <summary>
    /// Keeps only the final path segment, so "dir/pack.thrv" becomes "pack.thrv". A null, blank or
    /// directory-only value falls back to the default name.
    /// </summary>
    private static string SafeDisplayFileName(string? displayFileName)
    {
        string fileName = Path.GetFileName(displayFileName?.Trim());
        return string.IsNullOrWhiteSpace(fileName) ? "Imported package.thrv" : fileName;
    }

    /// <summary>
    /// Unlike the display name, there is no fallback: a blank value or a path with no file part
    /// becomes null.
    /// </summary>
    private static string? NormalizePackageName(string? packageName)
    {
        if (string.IsNullOrWhiteSpace(packageName))
            return null;
        string fileName = Path.GetFileName(packageName.Trim());
        return string.IsNullOrWhiteSpace(fileName) ? null : fileName;
    }
}
