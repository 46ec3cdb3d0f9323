using System.Collections.Immutable;
using System.Security.Cryptography;

namespace Elvoro.Persistence.ReadableExport;

/// <summary>
/// One copied artifact. Its validated relative path and a private copy of its
/// bytes are bound together at construction, and the SHA-256 hash is computed
/// from that copy.
/// </summary>
public sealed class ReadableExportEntry
{
    public ReadableExportEntry(string relativePath, ImmutableArray<byte> bytes)
    {
        ValidateRelativePath(relativePath, nameof(relativePath));
        // A default ImmutableArray has no backing array, so it is rejected. An empty array is
        // allowed and produces an empty entry.
        if (bytes.IsDefault)
        {
            throw new ArgumentException(
                "Entry bytes must be initialized.", nameof(bytes));
        }

        RelativePath = relativePath;
        // Bind one private immutable buffer before hashing so the hash
        // describes these exact bytes.
        Bytes = [.. bytes.AsSpan()];
        // The hash is lowercase hexadecimal text, 64 characters for a SHA-256 digest.
        Sha256 = Convert.ToHexString(SHA256.HashData(Bytes.AsSpan())).ToLowerInvariant();
    }

    public string RelativePath { get; }
    public ImmutableArray<byte> Bytes { get; }
    public string Sha256 { get; }

    internal static void ValidateRelativePath(string? path, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Only contained forward-slash paths; every segment must be a
        // canonical portable Windows name.
        if (Path.IsPathRooted(path)
            || path.Contains('\\')
            || path.StartsWith('/')
            || path.EndsWith('/'))
        {
            throw new ArgumentException(
                "Readable-export paths must be contained forward-slash paths.",
                parameterName);
        }
        // Splitting on '/' turns "a//b" into an empty middle segment. Each segment, including
        // empty or dot segments, must pass the canonical Windows name check, with a limit of 255
        // characters per segment.
        if (path.Split('/').Any(segment =>
                !ReadableExportNaming.IsCanonicalWindowsSegment(segment, maxLength: 255)))
        {
            throw new ArgumentException(
                "Readable-export paths contain a forbidden segment.", parameterName);
        }
    }
}
