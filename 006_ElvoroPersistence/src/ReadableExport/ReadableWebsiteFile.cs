namespace Elvoro.Persistence.ReadableExport;

/// <summary>
/// One logical file in the generated static website.
/// Bytes are produced through the supplied Stream.
/// </summary>
public sealed record ReadableWebsiteFile(
    string RelativePath,
    Func<Stream, CancellationToken, Task> Write);
