/*
 * Defines the layout rules for a viewer package: entry names, section versions, size and count
 * limits, fixed library category ids, and which optional sections depend on the library section.
 * Helpers build and parse book and response-set entry paths, using the "N" GUID format of 32 hex
 * digits without hyphens. Identity methods feed entries into one SHA-256 hash, with each name and
 * content preceded by its 64-bit little-endian length, and turn the first 16 hash bytes into a
 * GUID. Response-set ids are computed with the set's own id field blanked, so the id never depends
 * on itself.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Elvoro.Viewer.Contracts;

/// <summary>Central constants for the package's entry names, section versions and package limits.</summary>
public static class ViewerArtifactContract
{
    public const string ManifestFileName = "manifest.json";
    public const string SceneDetailsFileName = "scene-details.json";
    public const string WorkspaceFileName = "workspace.json";
    public const string LibraryFileName = "library.json";
    public const string DocumentsFileName = "documents.json";
    public const string ReviewSpecFileName = "review-spec.json";
    public const string AssetsFileName = "assets.json";
    public const string ResponsesEntryPrefix = "responses/";
    public const int ViewerFormatVersion = 3;
    public const int SceneDetailsSectionVersion = 1;
    public const int WorkspaceSectionVersion = 2;
    public const int LibrarySectionVersion = 7;
    public const int DocumentsSectionVersion = 1;
    public const int AssetsSectionVersion = 1;
    public const int ResponseSetSectionVersion = 2;
    public const int BackboneSectionCount = 4;
    public const int MinimumRootEntryCount = 5;
    public const int MaximumAssetExtensionLength = 15;

    /// <summary>
    /// 268,435,456 bytes is 256 MiB; the two expanded-size limits below are 128 MiB per entry and
    /// 512 MiB in total.
    /// </summary>
    public const long MaxPackageBytes = 268_435_456;
    public const int MaxPackageEntryCount = 4_096;
    public const int MaxBookCount = 100;
    public const int MaxResponseSetCount = 256;
    public const long MaxEntryExpandedBytes = 134_217_728;
    public const long MaxTotalExpandedBytes = 536_870_912;

    public static readonly Guid TagsLibraryCategoryId = Guid.Parse("a1000001-0000-0000-0000-000000000000");
    public static readonly Guid MetricsLibraryCategoryId = Guid.Parse("a1000007-0000-0000-0000-000000000000");
    public static readonly Guid MarkersLibraryCategoryId = Guid.Parse("a1000008-0000-0000-0000-000000000000");
    public static readonly Guid OutcomesLibraryCategoryId = Guid.Parse("a100000a-0000-0000-0000-000000000000");
    public static readonly Guid ScenesLibraryCategoryId = Guid.Parse("a1000003-0000-0000-0000-000000000000");
    public static readonly Guid BackgroundNotesLibraryCategoryId = Guid.Parse("a1000009-0000-0000-0000-000000000000");
    public static readonly Guid CharacterTagTypeId = Guid.Parse("a0000002-0000-0000-0000-000000000000");
    public static readonly Guid LocationTagTypeId = Guid.Parse("a0000003-0000-0000-0000-000000000000");
    public static readonly Guid ThreadTagTypeId = Guid.Parse("a0000006-0000-0000-0000-000000000000");
    /// <summary>
    /// Each category pairs one of the ids above with its labels, an icon name and a sort order of 0
    /// to 5 that follows the list order.
    /// </summary>
    public static IReadOnlyList<Library.ViewerLibraryCategory> LibraryCategories { get; } = Array.AsReadOnly(new[]
    {
        new Library.ViewerLibraryCategory(TagsLibraryCategoryId, "TAGS", "Tags", "tag", 0),
        new Library.ViewerLibraryCategory(MetricsLibraryCategoryId, "METRICS", "Metrics", "gauge", 1),
        new Library.ViewerLibraryCategory(MarkersLibraryCategoryId, "MARKERS", "Markers", "map-pin", 2),
        new Library.ViewerLibraryCategory(OutcomesLibraryCategoryId, "OUTCOMES", "Outcomes", "check-circle", 3),
        new Library.ViewerLibraryCategory(ScenesLibraryCategoryId, "STORY POSITION", "Scenes", "file-text", 4),
        new Library.ViewerLibraryCategory(BackgroundNotesLibraryCategoryId, "NOTES", "Notes", "notebook", 5)
    });

    /// <summary>Builds the package entry name of a file inside the books/{id}/ folder.</summary>
    public static string BookSectionEntryName(Guid bookId, string fileName)
    {
        // With the "N" format, a book id yields a path such as books/ followed by 32 hex digits, a
        // slash and the file name.
        return $"books/{bookId:N}/{fileName}";
    }

    /// <summary>Builds the package entry name of a response set.</summary>
    public static string ResponseSetEntryName(Guid responseSetId)
    {
        return $"{ResponsesEntryPrefix}{responseSetId:N}.json";
    }

    /// <summary>
    /// Returns false when the prefix or the ".json" suffix is missing, when the middle part is not
    /// exactly an "N"-format GUID, or when it parses to Guid.Empty.
    /// </summary>
    public static bool TryParseResponseSetEntryName(string entryName, out Guid responseSetId)
    {
        ArgumentNullException.ThrowIfNull(entryName);
        responseSetId = Guid.Empty;
        const string suffix = ".json";
        if (!entryName.StartsWith(ResponsesEntryPrefix, StringComparison.Ordinal) ||
            !entryName.EndsWith(suffix, StringComparison.Ordinal))
            return false;

        // The prefix ends in '/' and the suffix starts with '.', so they never overlap and the
        // slice is never inverted; "responses/.json" gives an empty token that fails the parse.
        var token = entryName[ResponsesEntryPrefix.Length..^suffix.Length];
        return Guid.TryParseExact(token, "N", out responseSetId) &&
               responseSetId != Guid.Empty;
    }

    public static IReadOnlyList<ViewerSectionKind> OptionalFileSectionKinds { get; } = Array.AsReadOnly(new[]
    {
        ViewerSectionKind.Library
    });

    /// <summary>
    /// Five kinds need the Library section to be present; every other kind has no prerequisite and
    /// gets null.
    /// </summary>
    public static ViewerSectionKind? PrerequisiteFor(ViewerSectionKind kind)
    {
        return kind switch
        {
            ViewerSectionKind.TagArticles => ViewerSectionKind.Library,
            ViewerSectionKind.BackgroundNotes => ViewerSectionKind.Library,
            ViewerSectionKind.Annotations => ViewerSectionKind.Library,
            ViewerSectionKind.Metrics => ViewerSectionKind.Library,
            ViewerSectionKind.Consequences => ViewerSectionKind.Library,
            _ => null
        };
    }

    /// <summary>
    /// Duplicates collapse through the set, and the result comes back in the enum's declared order,
    /// not in input order.
    /// </summary>
    public static IReadOnlyList<ViewerSectionKind> Normalize(
        IEnumerable<ViewerSectionKind> kinds)
    {
        ArgumentNullException.ThrowIfNull(kinds);
        var selected = kinds.ToHashSet();
        bool removed;
        // Repeats until a full pass removes nothing, so a kind is dropped whenever its
        // prerequisite was dropped in an earlier pass; for example, {Metrics, TagArticles} without
        // Library becomes an empty list.
        do
        {
            removed = false;
            // Iterates over a snapshot because removing items from the HashSet while enumerating
            // it directly would throw.
            foreach (var kind in selected.ToArray())
            {
                var prerequisite = PrerequisiteFor(kind);
                if (prerequisite is { } required &&
                    !selected.Contains(required))
                    removed |= selected.Remove(kind);
            }
        } while (removed);
        return Array.AsReadOnly(Enum.GetValues<ViewerSectionKind>()
            .Where(selected.Contains)
            .ToArray());
    }

    public static IReadOnlyList<ViewerSectionKind> AllSectionKinds { get; } =
        Array.AsReadOnly(Enum.GetValues<ViewerSectionKind>());

    public static IReadOnlyList<ViewerSectionKind> ProseOnlySectionKinds { get; } =
        Array.AsReadOnly(Array.Empty<ViewerSectionKind>());

    /// <summary>
    /// Only Library has its own entry; any other kind throws, so callers must ask only for kinds
    /// listed in OptionalFileSectionKinds.
    /// </summary>
    public static (string EntryName, int SectionVersion) OptionalSectionFile(ViewerSectionKind kind)
    {
        return kind switch
        {
            ViewerSectionKind.Library => (
                LibraryFileName,
                LibrarySectionVersion),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind,
                "Viewer section kind has no optional ZIP entry of its own.")
        };
    }
}

public readonly record struct ViewerArtifactEntry(string EntryName, ReadOnlyMemory<byte> Content);

/// <summary>Derives stable package identities from an ordered, length-prefixed digest of UTF-8 entry names and contents.</summary>
public static class ViewerArtifactIdentity
{
    private const int IdentityByteCount = 16;
    private const string ResponseSetIdPropertyName = "responseSetId";

    /// <summary>Computes a deterministic GUID independent of the order in which entries are supplied.</summary>
    public static Guid ComputeArtifactId(IEnumerable<ViewerArtifactEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // Ordinal sorting keeps the order free of culture settings, so the same entries give the
        // same id on any machine.
        return Digest(entries.OrderBy(entry => entry.EntryName, StringComparer.Ordinal));
    }

    /// <summary>Returns the manifest with its own artifact identity cleared.</summary>
    public static ViewerArtifactManifest Normalize(ViewerArtifactManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The with-expression returns a copy, so the caller's manifest keeps its id.
        return manifest with { ArtifactId = Guid.Empty };
    }

    public static Guid ComputeResponseSetId(Review.ViewerResponseSet responseSet)
    {
        ArgumentNullException.ThrowIfNull(responseSet);

        // The id is blanked before serializing, because the id is the hash of this content and
        // could not otherwise be computed from it.
        var normalized = responseSet with { ResponseSetId = Guid.Empty };
        var content = ViewerArtifactJson.SerializeResponseSet(normalized);
        // The fixed responses/ prefix serves as the entry name here and in the stored-payload path
        // below, so both hash the same name bytes.
        return Digest([
            new ViewerArtifactEntry(
                ViewerArtifactContract.ResponsesEntryPrefix,
                content)
        ]);
    }

    public static Guid ComputeResponseSetIdFromStoredPayload(byte[] storedPayload)
    {
        ArgumentNullException.ThrowIfNull(storedPayload);

        JsonObject root;
        try
        {
            // A root that is valid JSON but not an object, such as an array, or a root that is the
            // literal null, also ends in InvalidDataException.
            root = JsonNode.Parse(
                       storedPayload,
                       documentOptions: new JsonDocumentOptions { AllowTrailingCommas = false })
                   as JsonObject
                   ?? throw new InvalidDataException(
                       "Viewer response set JSON is invalid.");
        }
        catch (InvalidDataException)
        {
            // Rethrown unchanged so the exception raised just above is not wrapped a second time
            // by the next handler.
            throw;
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            throw new InvalidDataException(
                "Viewer response set JSON is invalid.",
                exception);
        }

        // Replaces the id with Guid.Empty's string form, or adds the property if it is missing,
        // before hashing.
        root[ResponseSetIdPropertyName] = Guid.Empty.ToString();
        // Re-serializing in compact form means whitespace and formatting in the stored bytes do
        // not change the result.
        var normalized = Encoding.UTF8.GetBytes(root.ToJsonString());
        return Digest([
            new ViewerArtifactEntry(
                ViewerArtifactContract.ResponsesEntryPrefix,
                normalized)
        ]);
    }

    private static Guid Digest(IEnumerable<ViewerArtifactEntry> orderedEntries)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // One 8-byte buffer is reused for every length prefix.
        Span<byte> length = stackalloc byte[sizeof(long)];

        foreach (var entry in orderedEntries)
        {
            var name = Encoding.UTF8.GetBytes(entry.EntryName);
            // Length prefixes keep the boundaries unambiguous: name "ab" with content "c" hashes
            // differently from name "a" with content "bc".
            BinaryPrimitives.WriteInt64LittleEndian(length, name.LongLength);
            hash.AppendData(length);
            hash.AppendData(name);

            // Content.Length is an int, so it is widened to fill the same 8-byte little-endian
            // field as the name length.
            BinaryPrimitives.WriteInt64LittleEndian(length, entry.Content.Length);
            hash.AppendData(length);
            hash.AppendData(entry.Content.Span);
        }

        // Takes the first 16 of the 32 SHA-256 bytes; bigEndian: true makes the GUID's text show
        // those bytes in hash order.
        return new Guid(hash.GetCurrentHash().AsSpan(0, IdentityByteCount), bigEndian: true);
    }
}
