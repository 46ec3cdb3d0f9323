/*
 * Immutable pair of an entry path and its alternate text, compared by value.
 */
namespace Elvoro.Persistence.ReadableExport;

public sealed record ReadableWebsiteImage(
    string EntryPath,
    string AlternateText);
