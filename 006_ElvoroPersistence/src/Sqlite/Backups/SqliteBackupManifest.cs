/*
 * Defines a validated backup manifest for a SQLite project store, maps it to folder paths on disk,
 * and converts it to and from JSON. The two records check every field in their constructors, using
 * the shared rules in BackupContractValidation, so any manifest object that exists already meets
 * the contract. SqliteBackupLayout builds a folder for each project and store under a backup root.
 * Inside that folder, each backup has a directory named from its timestamp, generation and id,
 * plus a ".tmp" sibling. The codec writes fields in a fixed order and reads them back through the
 * same constructors, so a parsed manifest meets the same rules as one built in code.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text.Json;
using Elvoro.Core.Ids;


namespace Elvoro.Persistence.Sqlite.Backups;

/// <summary>
/// Describes one payload file in a backup: its path relative to the backup directory, its byte
/// length and its SHA-256 hash.
/// </summary>
public sealed record SqliteBackupFileFact
{
    public SqliteBackupFileFact(string relativePath, long length, string sha256)
    {
        // Bad input throws before any property is set, so a half-built fact is never observable; a
        // length of zero is allowed, a negative one is not.
        BackupContractValidation.ValidatePayloadPath(relativePath, nameof(relativePath)); if (length < 0) throw new ArgumentOutOfRangeException(nameof(length)); BackupContractValidation.ValidateHash(sha256, nameof(sha256)); RelativePath = relativePath; Length = length; Sha256 = sha256;
    }
    public string RelativePath { get; }
    public long Length { get; }
    public string Sha256 { get; }
}

/// <summary>
/// Immutable description of one backup: whose store it came from, which save generation and content
/// root it holds, and the ordered list of payload files.
/// </summary>
public sealed record SqliteBackupManifest
{
    public SqliteBackupManifest(BackupId backupId, ProjectStoreIdentity identity, int projectFormatVersion, long saveGeneration, string contentRootHash, DateTimeOffset createdUtc, ProjectBackupReason reason, string sourceFingerprint, IEnumerable<SqliteBackupFileFact> files)
    {
        // Generation must lie in 1 to long.MaxValue - 1, and the format version must be exactly 2;
        // any other version is rejected rather than migrated.
        ArgumentNullException.ThrowIfNull(files); if (backupId.Value == Guid.Empty) throw new ArgumentException("Backup identity cannot be empty.", nameof(backupId)); if (identity.ProjectId.Value == Guid.Empty) throw new ArgumentException("Project identity cannot be empty.", nameof(identity)); if (identity.StoreInstanceId.Value == Guid.Empty) throw new ArgumentException("Store identity cannot be empty.", nameof(identity)); if (projectFormatVersion != 2) throw new ArgumentOutOfRangeException(nameof(projectFormatVersion)); if (saveGeneration is <= 0 or long.MaxValue) throw new ArgumentOutOfRangeException(nameof(saveGeneration)); BackupContractValidation.ValidateHash(contentRootHash, nameof(contentRootHash)); BackupContractValidation.ValidateCanonicalUtc(createdUtc, nameof(createdUtc)); if (!Enum.IsDefined(reason)) throw new ArgumentOutOfRangeException(nameof(reason)); BackupContractValidation.ValidateHash(sourceFingerprint, nameof(sourceFingerprint));
        // File facts must arrive already sorted by ordinal path, unique and containing
        // "project.elvoro" exactly once; the order is checked, never imposed, so the stored
        // array keeps the caller's order and serializes byte-for-byte the same.
        var sorted = files.ToImmutableArray(); if (sorted.IsEmpty || sorted.Any(file => file is null)) throw new ArgumentException("Backup file facts cannot be empty or contain null.", nameof(files)); if (!sorted.SequenceEqual(sorted.OrderBy(file => file.RelativePath, StringComparer.Ordinal))) throw new ArgumentException("Backup file facts must be sorted by canonical relative path.", nameof(files)); if (sorted.Select(file => file.RelativePath).Distinct(StringComparer.Ordinal).Count() != sorted.Length) throw new ArgumentException("Backup file facts cannot contain duplicate paths.", nameof(files)); if (sorted.Count(file => file.RelativePath == "project.elvoro") != 1) throw new ArgumentException("Backup file facts must contain the canonical database exactly once.", nameof(files));
        BackupId = backupId; Identity = identity; ProjectFormatVersion = projectFormatVersion; SaveGeneration = saveGeneration; ContentRootHash = contentRootHash; CreatedUtc = createdUtc; Reason = reason; SourceFingerprint = sourceFingerprint; Files = sorted;
    }
    public BackupId BackupId { get; }
    public ProjectStoreIdentity Identity { get; }
    public int ProjectFormatVersion { get; }
    public long SaveGeneration { get; }
    public string ContentRootHash { get; }
    public DateTimeOffset CreatedUtc { get; }
    public ProjectBackupReason Reason { get; }
    public string SourceFingerprint { get; }
    /// <summary>
    /// Holds the caller's sequence as materialized once, so later changes to the source enumerable
    /// do not affect the manifest.
    /// </summary>
    public ImmutableArray<SqliteBackupFileFact> Files { get; }
}

/// <summary>
/// Validation rules shared by the file fact, the manifest, the layout and, through them, the codec.
/// </summary>
internal static class BackupContractValidation
{
    /// <summary>
    /// Accepts exactly 64 characters of 0-9 and a-f; uppercase hex is rejected, so each hash has
    /// one spelling.
    /// </summary>
    internal static void ValidateHash(string value, string parameterName) { if (value is null || value.Length != 64 || value.Any(character => character is not (>= '0' and <= '9' or >= 'a' and <= 'f'))) throw new ArgumentException("Value must be lowercase SHA-256 hexadecimal.", parameterName); }
    /// <summary>
    /// Requires a zero offset and rejects default(DateTimeOffset), so every accepted instant
    /// formats to the same UTC text it was built from.
    /// </summary>
    internal static void ValidateCanonicalUtc(DateTimeOffset value, string parameterName) { if (value.Offset != TimeSpan.Zero || value == default) throw new ArgumentException("Timestamp must be a non-default canonical UTC instant.", parameterName); }
    /// <summary>
    /// Rejects rooted paths, backslashes, leading or trailing slashes, and empty, "." or ".."
    /// segments; for example "assets//a.png" and "assets/../x" both fail. The path must then be the
    /// database name itself or lie under "assets/".
    /// </summary>
    internal static void ValidatePayloadPath(string path, string parameterName) { ArgumentException.ThrowIfNullOrWhiteSpace(path); if (Path.IsPathRooted(path) || path.Contains('\\') || path.StartsWith('/') || path.EndsWith('/') || path.Split('/').Any(segment => segment is "" or "." or "..")) throw new ArgumentException("Backup payload path is not canonical and contained.", parameterName); if (path != "project.elvoro" && !path.StartsWith("assets/", StringComparison.Ordinal)) throw new ArgumentException("Backup payload must be the canonical database or an asset.", parameterName); }
}

/// <summary>
/// Maps manifests to directories, keeping every path it returns inside the configured backup root.
/// </summary>
public sealed class SqliteBackupLayout
{
    public const string ManifestFileName = "backup.json";
    /// <summary>
    /// The root is resolved to a full path once, here, so later changes to the current directory do
    /// not move it.
    /// </summary>
    public SqliteBackupLayout(string backupRoot) { ArgumentException.ThrowIfNullOrWhiteSpace(backupRoot); BackupRoot = Path.GetFullPath(backupRoot); }
    public string BackupRoot { get; }
    /// <summary>
    /// Yields BackupRoot/&lt;projectId&gt;/&lt;storeInstanceId&gt;, with both ids in lowercase
    /// hyphenated form.
    /// </summary>
    public string HistoryRoot(ProjectStoreIdentity identity) { ValidateIdentity(identity); return Contained(BackupRoot, identity.ProjectId.Value.ToString("D"), identity.StoreInstanceId.Value.ToString("D")); }
    public string PublishedRoot(SqliteBackupManifest manifest) { ArgumentNullException.ThrowIfNull(manifest); return Contained(HistoryRoot(manifest.Identity), ArtifactDirectoryName(manifest)); }
    /// <summary>
    /// The temporary directory is a sibling of the published one with the same name plus ".tmp".
    /// </summary>
    public string TemporaryRoot(SqliteBackupManifest manifest) => PublishedRoot(manifest) + ".tmp";
    /// <summary>
    /// Repeats the manifest constructor's checks so a ".tmp" path can be chosen before the manifest
    /// exists; for the same values, it equals TemporaryRoot(manifest) built later.
    /// </summary>
    internal string TemporaryRoot(ProjectStoreIdentity identity, DateTimeOffset createdUtc, long saveGeneration, BackupId backupId) { ValidateIdentity(identity); BackupContractValidation.ValidateCanonicalUtc(createdUtc, nameof(createdUtc)); if (saveGeneration is <= 0 or long.MaxValue) throw new ArgumentOutOfRangeException(nameof(saveGeneration)); if (backupId.Value == Guid.Empty) throw new ArgumentException("Backup identity cannot be empty.", nameof(backupId)); return Contained(HistoryRoot(identity), ArtifactDirectoryName(createdUtc, saveGeneration, backupId) + ".tmp"); }
    public static string ArtifactDirectoryName(SqliteBackupManifest manifest) { ArgumentNullException.ThrowIfNull(manifest); return ArtifactDirectoryName(manifest.CreatedUtc, manifest.SaveGeneration, manifest.BackupId); }
    /// <summary>
    /// The name is the compact UTC time with seven fractional digits, "-g", the generation
    /// zero-padded to 20 digits (42 becomes g00000000000000000042) and the id as 32 hex digits. The
    /// fixed widths make ordinal name order follow creation time, then generation.
    /// </summary>
    private static string ArtifactDirectoryName(DateTimeOffset createdUtc, long saveGeneration, BackupId backupId) => string.Create(CultureInfo.InvariantCulture, $"{createdUtc:yyyyMMdd'T'HHmmssfffffff'Z'}-g{saveGeneration:D20}-{backupId.Value:N}");
    /// <summary>
    /// Compares only the last path segment, ordinally, so the parent directory is not checked here.
    /// </summary>
    public static bool HasCanonicalPublishedName(string root, SqliteBackupManifest manifest) => string.Equals(Path.GetFileName(root), ArtifactDirectoryName(manifest), StringComparison.Ordinal);
    /// <summary>
    /// Returns true only for paths strictly below the history root; the root itself returns false.
    /// The comparison ignores case.
    /// </summary>
    internal bool IsContainedInHistory(string path, ProjectStoreIdentity identity) { var prefix = Path.GetFullPath(HistoryRoot(identity)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; var candidate = Path.GetFullPath(path); return candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !string.Equals(candidate, prefix.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); }
    private static void ValidateIdentity(ProjectStoreIdentity identity) { if (identity.ProjectId.Value == Guid.Empty || identity.StoreInstanceId.Value == Guid.Empty) throw new ArgumentException("Backup history identity cannot contain empty ids.", nameof(identity)); }
    /// <summary>
    /// Segments are joined with Path.Combine and then normalized. The result must start with the
    /// root plus a separator, so a rooted or ".." segment that lands outside the root throws
    /// instead of returning a path.
    /// </summary>
    private static string Contained(string root, params string[] segments) { var combined = segments.Aggregate(root, Path.Combine); var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; var fullCombined = Path.GetFullPath(combined); return fullCombined.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase) ? fullCombined : throw new InvalidOperationException("Backup path escaped its controlled root."); }
}

/// <summary>
/// Converts manifests to and from the backup.json UTF-8 form.
/// </summary>
public static class SqliteBackupManifestCodec
{
    /// <summary>
    /// Seven fractional digits keep full tick precision, so createdUtc round-trips exactly.
    /// </summary>
    private const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";
    public static byte[] Serialize(SqliteBackupManifest manifest)
    {
        // Properties are written in a fixed order, and files keep their validated order, so equal
        // manifests give identical bytes. The writer's using block ends before ToArray so all
        // buffered output is flushed into the stream.
        ArgumentNullException.ThrowIfNull(manifest); using var stream = new MemoryStream(); using (var writer = new Utf8JsonWriter(stream)){writer.WriteStartObject();writer.WriteString("backupId",manifest.BackupId.Value.ToString("D"));writer.WriteString("projectId",manifest.Identity.ProjectId.Value.ToString("D"));writer.WriteString("storeInstanceId",manifest.Identity.StoreInstanceId.Value.ToString("D"));writer.WriteNumber("projectFormatVersion",manifest.ProjectFormatVersion);writer.WriteNumber("saveGeneration",manifest.SaveGeneration);writer.WriteString("contentRootHash",manifest.ContentRootHash);writer.WriteString("createdUtc",manifest.CreatedUtc.ToString(TimestampFormat,CultureInfo.InvariantCulture));writer.WriteString("reason",ReasonName(manifest.Reason));writer.WriteString("sourceFingerprint",manifest.SourceFingerprint);writer.WriteStartArray("files");foreach(var file in manifest.Files){writer.WriteStartObject();writer.WriteString("relativePath",file.RelativePath);writer.WriteNumber("length",file.Length);writer.WriteString("sha256",file.Sha256);writer.WriteEndObject();}writer.WriteEndArray();writer.WriteEndObject();}return stream.ToArray();
    }
    public static SqliteBackupManifest Deserialize(ReadOnlySpan<byte> utf8Json)
    {
        // File facts are built first, then the scalars, and everything passes through the
        // constructors, so all invariants are checked again on read. Null strings become values
        // that fail validation. Missing properties, wrong JSON kinds, bad numbers and contract
        // failures are all wrapped in one PersistenceException. Extra properties are ignored.
        try{using var document=JsonDocument.Parse(utf8Json.ToArray());var root=document.RootElement;var files=root.GetProperty("files").EnumerateArray().Select(file=>new SqliteBackupFileFact(file.GetProperty("relativePath").GetString()??string.Empty,file.GetProperty("length").GetInt64(),file.GetProperty("sha256").GetString()??string.Empty)).ToArray();var backupId=new BackupId(ParseCanonicalGuid(root.GetProperty("backupId").GetString(),"backupId"));var identity=new ProjectStoreIdentity(new Elvoro.Core.Ids.ProjectId(ParseCanonicalGuid(root.GetProperty("projectId").GetString(),"projectId")),new StoreInstanceId(ParseCanonicalGuid(root.GetProperty("storeInstanceId").GetString(),"storeInstanceId")));var version=root.GetProperty("projectFormatVersion").GetInt32();var generation=root.GetProperty("saveGeneration").GetInt64();var hash=root.GetProperty("contentRootHash").GetString()??throw new ArgumentNullException("contentRootHash");var createdUtc=DateTimeOffset.ParseExact(root.GetProperty("createdUtc").GetString()??string.Empty,TimestampFormat,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal);var reason=ParseReason(root.GetProperty("reason").GetString());var sourceFingerprint=root.GetProperty("sourceFingerprint").GetString()??throw new ArgumentNullException("sourceFingerprint");return new SqliteBackupManifest(backupId,identity,version,generation,hash,createdUtc,reason,sourceFingerprint,files);}catch(Elvoro.Persistence.SaveFeatures.PersistenceException){throw;}catch(Exception exception) when (exception is JsonException or ArgumentException or FormatException or OverflowException or InvalidOperationException or KeyNotFoundException){throw new Elvoro.Persistence.SaveFeatures.PersistenceException("Backup manifest is invalid.","read backup manifest",exception);}
    }
    /// <summary>
    /// The round-trip string comparison rejects uppercase or braced forms, so only the exact text
    /// that Serialize writes is accepted.
    /// </summary>
    private static Guid ParseCanonicalGuid(string? value,string parameterName)=>Guid.TryParseExact(value,"D",out var g)&&g!=Guid.Empty&&value==g.ToString("D")?g:throw new ArgumentException("Identity must be a lowercase non-empty D-format GUID.",parameterName);
    /// <summary>
    /// Any reason other than Periodic and Close throws, even if Enum.IsDefined accepted it in the
    /// constructor.
    /// </summary>
    private static string ReasonName(ProjectBackupReason reason)=>reason switch{ProjectBackupReason.Periodic=>"periodic",ProjectBackupReason.Close=>"close",_=>throw new ArgumentOutOfRangeException(nameof(reason))};
    /// <summary>
    /// Matching is exact and case-sensitive, the inverse of ReasonName.
    /// </summary>
    private static ProjectBackupReason ParseReason(string? reason)=>reason switch{"periodic"=>ProjectBackupReason.Periodic,"close"=>ProjectBackupReason.Close,_=>throw new ArgumentException("Backup reason is undefined.",nameof(reason))};
}
