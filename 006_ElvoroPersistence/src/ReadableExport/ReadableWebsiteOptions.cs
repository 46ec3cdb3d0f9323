/*
 * Immutable settings record: built with no arguments, it has the four Include flags on, the other
 * switches off, System appearance and Segoe UI.
 */
namespace Elvoro.Persistence.ReadableExport;

public sealed record ReadableWebsiteOptions(
    bool IncludeManuscript = true,
    bool IncludeTags = true,
    bool IncludeNotes = true,
    bool IncludeImages = true,
    bool PublishAsFolder = false,
    bool SeparateScenes = false,
    bool SeparateTags = false,
    bool SeparateNotes = false,
    ReadableWebsiteAppearance Appearance = ReadableWebsiteAppearance.System,
    string FontFamily = "Segoe UI");
