/*
 * Turns an asset file reference into a stored project record and back. Create writes the asset id
 * as the entity id and serializes the path, byte length and SHA-256 hash as JSON under the record
 * key derived from that id. Extract rebuilds a reference only after checking, in order, the record
 * kind and id format, the JSON payload, the match between identities, the path form and the file
 * metadata. Each failed check raises a validation exception that names the record's area and key.
 */
using System.Text.Json;
using Elvoro.Core.Ids;
using Elvoro.Persistence.Assets;
using Elvoro.Persistence.Registry;

namespace Elvoro.Persistence.Sqlite;

internal static class AssetIntegrityRecordCodec
{
    internal static ProjectRecord Create(ProjectRecordArea area, AssetFileReference reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // The same CanonicalJson.Options are used in Extract, so a payload written here
        // deserializes back into the same DTO shape.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new AssetIntegrityDto
        {
            AssetId = reference.AssetId,
            RelativePath = reference.RelativePath,
            ByteLength = reference.ByteLength,
            Sha256 = reference.ContentHash.ToArray()
        }, CanonicalJson.Options);

        return ProjectRecord.Create(
            area,
            ProjectRecordKeys.AssetFile(reference.AssetId),
            "asset.file",
            reference.AssetId.Value.ToString("D"),
            payload);
    }

    internal static AssetFileReference Extract(ProjectRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Re-formatting the parsed GUID and comparing it ordinally rejects ids that parse but
        // differ from what Create writes, such as uppercase hex digits; the empty GUID is rejected
        // as well.
        if (!string.Equals(record.Kind, "asset.file", StringComparison.Ordinal)
            || record.EntityId is null
            || !Guid.TryParseExact(record.EntityId, "D", out Guid identity)
            || identity == Guid.Empty
            || !string.Equals(record.EntityId, identity.ToString("D"), StringComparison.Ordinal))
        {
            throw new SqliteStoreValidationException(
                $"Asset integrity record '{record.Area}/{record.RecordKey}' has invalid catalog identity.");
        }

        AssetIntegrityDto? dto;
        try
        {
            // A payload of literal JSON null deserializes to null; it is turned into a
            // JsonException so it is reported like malformed JSON.
            dto = JsonSerializer.Deserialize<AssetIntegrityDto>(
                record.Payload.AsSpan(),
                CanonicalJson.Options)
                ?? throw new JsonException("Asset integrity payload is null.");
        }
        catch (JsonException exception)
        {
            throw new SqliteStoreValidationException(
                $"Asset integrity record '{record.Area}/{record.RecordKey}' has invalid JSON.",
                exception);
        }

        var assetId = new AssetId(identity);
        // The payload id must equal the entity id, and the record key must be the key Create would
        // derive, so a record stored under another key fails.
        if (dto.AssetId != assetId
            || !string.Equals(record.RecordKey, ProjectRecordKeys.AssetFile(assetId), StringComparison.Ordinal))
        {
            throw new SqliteStoreValidationException(
                $"Asset integrity record '{record.Area}/{record.RecordKey}' has mismatched identities.");
        }

        if (!AssetFileReference.IsCanonicalRelativePath(assetId, dto.RelativePath))
        {
            throw new SqliteStoreValidationException(
                $"Asset integrity record '{record.Area}/{record.RecordKey}' has a non-canonical path.");
        }

        // SHA-256 digests are 32 bytes; a zero byte length is accepted.
        if (dto.ByteLength < 0 || dto.Sha256 is null || dto.Sha256.Length != 32)
        {
            throw new SqliteStoreValidationException(
                $"Asset integrity record '{record.Area}/{record.RecordKey}' has invalid file metadata.");
        }

        return new AssetFileReference(assetId, dto.RelativePath, dto.ByteLength, dto.Sha256);
    }

    /// <summary>
    /// Payload shape; RelativePath defaults to empty when the JSON omits it.
    /// </summary>
    private sealed class AssetIntegrityDto
    {
        public AssetId AssetId { get; init; }

        public long ByteLength { get; init; }

        public byte[]? Sha256 { get; init; }

        public string RelativePath { get; init; } = string.Empty;
    }
}
