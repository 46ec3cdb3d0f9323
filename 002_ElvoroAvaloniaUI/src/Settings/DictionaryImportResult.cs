namespace Elvoro.AvaloniaUI.Settings;

/// <summary>Counts produced when importing a dictionary file.</summary>
internal readonly record struct DictionaryImportResult(
    bool Succeeded,
    int ImportedCount,
    int SkippedDuplicateCount,
    int SkippedBlankCount,
    int SkippedInvalidCount);
