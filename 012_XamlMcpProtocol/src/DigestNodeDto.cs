namespace XamlMcp.Protocol;

/// <summary>
/// A node as a change digest names it: by its path from its root, its type and its name, not by
/// a ref (a removed node has no ref left to give).
/// </summary>
public sealed record DigestNodeDto(string Path, string Type, string? Name);
