using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;

namespace Elvoro.Persistence.Sqlite;

/// <summary>
/// Deterministic content identity for a complete project snapshot.
/// 
/// The caller supplies a project-format version and a complete set of typed
/// records.  Record order in the supplied set is irrelevant; this class applies
/// the project ordering and length-prefixes every scalar so that adjacent fields
/// cannot alias one another.  Null and empty strings are distinguishable.
/// </summary>
public static class ProjectContentHasher
{
    public const int HashLength = 32;

    /// <summary>
    /// The result is a 32-byte SHA-256 digest of the format version followed by every record in
    /// canonical order.
    /// </summary>
    public static ImmutableArray<byte> ComputeRootHash(
        int projectFormatVersion,
        IEnumerable<ProjectRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        // Zero and negative versions are rejected, so every hashed stream starts with a positive
        // version number.
        if (projectFormatVersion <= 0)
            throw new ArgumentOutOfRangeException(nameof(projectFormatVersion));

        using var root = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        AppendInt32(root, projectFormatVersion);

        // Sorting is by Area's underlying enum value, then by RecordKey using ordinal comparison.
        // This keeps the order independent of culture. OrderBy is stable, so records with equal
        // keys keep their input order.
        foreach (var record in records
                     .OrderBy(static record => record.Area)
                     .ThenBy(static record => record.RecordKey, StringComparer.Ordinal))
        {
            // Each field carries a length prefix, so fields cannot run together. For example, keys
            // "ab" + kind "c" hash as [2]"ab"[1]"c", while "a" + "bc" hash as [1]"a"[2]"bc".
            AppendInt32(root, (int)record.Area);
            AppendString(root, record.RecordKey);
            AppendString(root, record.Kind);
            AppendNullableString(root, record.EntityId);
            AppendBytes(root, record.PayloadHash.AsSpan());
        }

        return ImmutableArray.Create(root.GetHashAndReset());
    }

    private static void AppendInt32(IncrementalHash hash, int value)
    {
        Span<byte> buffer = stackalloc byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, value);
        AppendBytes(hash, buffer);
    }

    private static void AppendString(IncrementalHash hash, string value)
    {
        // UTF-8 byte length is prefixed, not character count. For example, "é" is written as
        // length 2.
        AppendBytes(hash, Encoding.UTF8.GetBytes(value));
    }

    private static void AppendNullableString(IncrementalHash hash, string? value)
    {
        // Null writes only a length of -1 with no body, while an empty string writes length 0. The
        // two therefore never collide.
        if (value is null)
        {
            Span<byte> buffer = stackalloc byte[sizeof(int)];
            BinaryPrimitives.WriteInt32LittleEndian(buffer, -1);
            hash.AppendData(buffer);
            return;
        }

        AppendString(hash, value);
    }

    private static void AppendBytes(IncrementalHash hash, ReadOnlySpan<byte> value)
    {
        Span<byte> lengthBuffer = stackalloc byte[sizeof(int)];
        // Lengths are written little-endian, so the hash does not depend on machine byte order.
        BinaryPrimitives.WriteInt32LittleEndian(lengthBuffer, value.Length);
        hash.AppendData(lengthBuffer);
        hash.AppendData(value);
    }
}
