/*
 * Immutable note tied to a trait key, optionally scoped to one response set.
 */
namespace Elvoro.Viewer.Contracts.Library;

public sealed record ViewerTextAnnotation(
    Guid TraitKeyId,
    Guid? ResponseSetId,
    string Note);
