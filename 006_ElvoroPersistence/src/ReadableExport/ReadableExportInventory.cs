namespace Elvoro.Persistence.ReadableExport;

/// <summary>
/// How one record kind appears in the readable export: the label used when a record has no name
/// of its own, and the combined document its section joins ("" for none).
/// </summary>
internal sealed record ReadableExportRecordDescriptor(string DisplayLabel, string ConsolidatedDocument);

/// <summary>
/// The fixed map from stored record kind to its place in the readable export. A kind not listed
/// still exports under a label made from its name, in no combined document.
/// </summary>
internal static class ReadableExportInventory
{
    private const string Tags = "Tags.md";
    private const string Notes = "BackgroundNotes.md";
    private const string Workspace = "Workspace.md";
    private const string Corkboard = "Corkboard.md";
    private const string Maps = "Maps.md";
    private const string Plans = "Plans.md";
    private const string Feedback = "Feedback.md";
    private const string Readme = "README.md";

    private static readonly Dictionary<string, ReadableExportRecordDescriptor> ByKind = new(StringComparer.Ordinal)
    {
        ["entity.character-tag"] = new("Character", Tags),
        ["entity.location-tag"] = new("Location", Tags),
        ["entity.custom-tag"] = new("Tag", Tags),
        ["entity.tag-type"] = new("Tag type", Tags),
        ["entity.tag-folder"] = new("Tag folder", Tags),
        ["entity.trait"] = new("Trait", Tags),
        ["entity.trait-key"] = new("Trait key", Tags),
        ["entity.trait-folder"] = new("Trait folder", Tags),
        ["entity.trait-key-folder"] = new("Trait key folder", Tags),
        ["entity.trait-filter-preset"] = new("Trait filter", Tags),
        ["entity.metric-key"] = new("Metric", Tags),
        ["entity.marker"] = new("Marker", Tags),
        ["entity.outcome"] = new("Outcome", Tags),
        ["entity.library-definition-folder"] = new("Definition folder", Tags),
        ["entity.image-asset"] = new("Image", Tags),
        ["entity.asset-folder"] = new("Image folder", Tags),
        ["entity.background-note"] = new("Note", Notes),
        ["entity.background-note-folder"] = new("Note folder", Notes),
        ["entity.scene-data"] = new("Scene", Plans),
        ["entity.scene-folder"] = new("Scene folder", Workspace),
        ["entity.beat-data"] = new("Beat", Workspace),
        ["entity.scene"] = new("Scene card", Workspace),
        ["entity.potential-scene"] = new("Potential scene", Workspace),
        ["entity.workspace-scene"] = new("Workspace scene", Workspace),
        ["entity.recycled-placement"] = new("Recycled placement", Workspace),
        ["entity.focus"] = new("Thread", Workspace),
        ["entity.focus-connect"] = new("Connection", Workspace),
        ["entity.timeline-entry"] = new("Timeline entry", Workspace),
        ["entity.lane"] = new("Lane", Workspace),
        ["entity.timestamp"] = new("Timestamp", Workspace),
        ["entity.snippet"] = new("Snippet", Corkboard),
        ["entity.map-image"] = new("Map", Maps),
        ["entity.location-point"] = new("Map location", Maps),
        ["manifest.project-root"] = new("Project", Readme),
        ["manifest.library"] = new("Library", Readme),
        ["manifest.workspace"] = new("Workspace layout", Workspace),
        ["manifest.corkboard"] = new("Corkboard", Corkboard),
        ["manifest.map"] = new("Maps", Maps),
        ["manifest.recycle-bin.library"] = new("Recycle bin", Readme),
        ["manifest.usage-history"] = new("Writing history", Readme),
        ["manifest.beta-feedback"] = new("Beta feedback", Feedback),
    };

    internal static ReadableExportRecordDescriptor For(string kind)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        if (ByKind.TryGetValue(kind, out var descriptor))
            return descriptor;

        // "entity.some-thing" becomes "Some thing".
        string name = kind[(kind.IndexOf('.') + 1)..].Replace('-', ' ').Replace('.', ' ');
        return new ReadableExportRecordDescriptor(
            name.Length == 0 ? kind : char.ToUpperInvariant(name[0]) + name[1..],
            string.Empty);
    }
}
