/*
 * Pairs a record key and kind with its JSON text.
 */
namespace Elvoro.Persistence.ProjectSerializer.Write.Plan;

internal readonly record struct LogicalManifestEntry(string RecordKey, string Kind, string Json);
