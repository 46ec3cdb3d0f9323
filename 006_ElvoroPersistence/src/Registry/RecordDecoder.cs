namespace Elvoro.Persistence.Registry;

/// <summary>
/// What the wiring pass knows about the record it is wiring: its kind and entity id, so every
/// failure names the exact stored record it came from.
/// </summary>
internal sealed record RecordDecoder(string RecordKind, Guid RecordId)
{
    /// <summary>
    /// The record's label in diagnostics, e.g. "entity.tag-folder 1b2c…".
    /// </summary>
    public string Describe() => $"{RecordKind} {RecordId:D}";
}
