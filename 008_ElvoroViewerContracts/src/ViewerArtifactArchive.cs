using System.IO.Compression;
using Elvoro.Viewer.Contracts.Library;
using Elvoro.Viewer.Contracts.Media;
using Elvoro.Viewer.Contracts.Review;
using Elvoro.Viewer.Contracts.Validation;
using Elvoro.Viewer.Contracts.Workspace;

namespace Elvoro.Viewer.Contracts;

/// <summary>
/// Reads a .thrv package. Open checks the package limits, the manifest, the entry inventory and the
/// artifact identity; each section is validated when it is first read and then kept. Every defect
/// in the package is reported as InvalidDataException.
/// </summary>
public sealed class ViewerArtifactArchive : IDisposable
{
    private const string AssetsEntryPrefix = "assets/";

    private readonly ZipArchive _archive;
    private readonly IReadOnlyDictionary<string, ZipArchiveEntry> _entries;
    private readonly string[] _assetEntryNames;
    private ViewerAssetInventory? _assets;
    private readonly Dictionary<Guid, ViewerSceneDetail[]> _sceneDetails = new();
    private readonly Dictionary<Guid, WorkspaceViewerSnapshot> _workspaces = new();
    private readonly Dictionary<Guid, LibraryViewerSnapshot> _libraries = new();
    private readonly Dictionary<Guid, ViewerSceneReadSnapshot> _sceneReadSnapshots = new();
    private readonly Dictionary<Guid, ViewerReviewSpec> _reviewSpecs = new();

    private ViewerArtifactArchive(
        ZipArchive archive,
        IReadOnlyDictionary<string, ZipArchiveEntry> entries,
        ViewerArtifactManifest manifest,
        string[] assetEntryNames,
        Guid[] responseSetIds)
    {
        _archive = archive;
        _entries = entries;
        Manifest = manifest;
        _assetEntryNames = assetEntryNames;
        ResponseSetIds = Array.AsReadOnly(responseSetIds);
    }

    public ViewerArtifactManifest Manifest { get; }

    /// <summary>Identities of the response sets the package carries, in entry-name order.</summary>
    public IReadOnlyList<Guid> ResponseSetIds { get; }

    /// <summary>
    /// Opens and checks a package. With leaveArchiveOpen false the stream is disposed with the
    /// archive, or at once when opening fails.
    /// </summary>
    public static ViewerArtifactArchive Open(Stream stream, bool leaveArchiveOpen = false)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ZipArchive? archive = null;
        try
        {
            // Only the bytes from the current position onward count. An oversized seekable stream
            // is refused before any zip parsing.
            if (stream.CanSeek && stream.Length - stream.Position > ViewerArtifactContract.MaxPackageBytes)
            {
                throw new InvalidDataException("Viewer package exceeds the package size limit.");
            }
            // A stream that cannot seek is buffered first, so its size is checked the same way.
            Stream source = stream.CanSeek ? stream : BufferWithinLimit(stream);
            // leaveOpen applies only when the archive reads the caller's stream. A buffered copy
            // belongs to the archive and is disposed with it.
            archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: leaveArchiveOpen && source == stream);
            var result = Load(archive);
            // Once the stream has been buffered, the caller's stream is no longer read, so it is
            // disposed at once unless the caller asked to keep it.
            if (!leaveArchiveOpen && source != stream)
            {
                stream.Dispose();
            }
            return result;
        }
        catch
        {
            // On any failure the archive is released. The caller's stream is disposed as well
            // unless leaveArchiveOpen was set.
            archive?.Dispose();
            if (!leaveArchiveOpen)
            {
                stream.Dispose();
            }
            throw;
        }
    }

    /// <summary>Whether the manifest's publish scope lists the section kind.</summary>
    public bool Includes(ViewerSectionKind kind) => Manifest.IncludedSections.Contains(kind);

    public ViewerAssetInventory ReadAssets()
    {
        // The inventory is stored only after validation passes, so a defective inventory throws
        // again on every call.
        if (_assets is null)
        {
            var inventory = ViewerArtifactJson.DeserializeAssets(ReadEntry(ViewerArtifactContract.AssetsFileName));
            MediaValidator.Validate(inventory, _assetEntryNames);
            _assets = inventory;
        }
        return _assets;
    }

    public IReadOnlyList<ViewerSceneDetail> ReadSceneDetails(Guid bookId) =>
        ReadBookSection(_sceneDetails, bookId, ViewerArtifactContract.SceneDetailsFileName, bytes =>
        {
            var details = ViewerArtifactJson.DeserializeSceneDetails(bytes);
            DocumentsValidator.ValidateSceneDetails(details);
            return details;
        });

    public WorkspaceViewerSnapshot ReadWorkspace(Guid bookId) =>
        ReadBookSection(_workspaces, bookId, ViewerArtifactContract.WorkspaceFileName, bytes =>
        {
            var snapshot = ViewerArtifactJson.DeserializeWorkspace(bytes);
            // Workspace validation reads the scene details first, so a defective scene-details
            // section also makes this read fail.
            WorkspaceValidator.Validate(snapshot, ReadSceneDetails(bookId).ToArray());
            return snapshot;
        });

    /// <summary>Throws InvalidOperationException when the package does not include the Library.</summary>
    public LibraryViewerSnapshot ReadLibrary(Guid bookId)
    {
        // This check runs before RequireBook, so a package without a Library throws
        // InvalidOperationException even for an unknown book.
        if (!Includes(ViewerSectionKind.Library))
        {
            throw new InvalidOperationException("Viewer package does not include the Library section.");
        }
        return ReadBookSection(_libraries, bookId, ViewerArtifactContract.LibraryFileName, bytes =>
        {
            var snapshot = ViewerArtifactJson.DeserializeLibrary(bytes);
            LibraryValidator.Validate(
                snapshot,
                ReadSceneDetails(bookId).ToArray(),
                ReadAssets().Assets.Select(asset => asset.AssetId).ToArray());
            return snapshot;
        });
    }

    public ViewerSceneReadSnapshot ReadSceneReadSnapshot(Guid bookId) =>
        ReadBookSection(_sceneReadSnapshots, bookId, ViewerArtifactContract.DocumentsFileName, bytes =>
        {
            var snapshot = ViewerArtifactJson.DeserializeSceneReadSnapshot(bytes);
            // When the package publishes no Library, the snapshot is validated against an empty
            // library.
            DocumentsValidator.ValidateSceneReadSnapshot(snapshot, ReadSceneDetails(bookId).ToArray(), LibraryOrEmpty(bookId));
            return snapshot;
        });

    /// <summary>Throws InvalidDataException when the book carries no review specification.</summary>
    public ViewerReviewSpec ReadReviewSpec(Guid bookId)
    {
        // RequireBook throws KeyNotFoundException for an unknown book before HasReviewSpec is
        // consulted.
        if (!RequireBook(bookId).HasReviewSpec)
        {
            throw new InvalidDataException("Viewer package book carries no review specification.");
        }
        return ReadBookSection(_reviewSpecs, bookId, ViewerArtifactContract.ReviewSpecFileName, bytes =>
        {
            var spec = ViewerArtifactJson.DeserializeReviewSpec(bytes);
            ReviewSpecValidator.Validate(spec, ReadSceneDetails(bookId).ToArray(), ReadWorkspace(bookId));
            return spec;
        });
    }

    /// <summary>Checks the references from the book's Workspace into its Library.</summary>
    public void ValidateCrossSection(Guid bookId) =>
        CrossSectionValidator.ValidateConsequenceReferences(ReadWorkspace(bookId), LibraryOrEmpty(bookId));

    /// <summary>
    /// Reads one response set, checking that its content matches its entry's identity and that it
    /// only answers what its book's review specification offers.
    /// </summary>
    public ViewerResponseSet ReadResponseSet(Guid responseSetId)
    {
        var entryName = ViewerArtifactContract.ResponseSetEntryName(responseSetId);
        // An unknown identity is the caller's mistake rather than a package defect, so it throws
        // KeyNotFoundException.
        if (!_entries.ContainsKey(entryName))
        {
            throw new KeyNotFoundException("Viewer response set identity is unknown.");
        }
        var payload = ReadEntry(entryName);
        // The identity is checked against the stored bytes before they are deserialised.
        if (ViewerArtifactIdentity.ComputeResponseSetIdFromStoredPayload(payload) != responseSetId)
        {
            throw new InvalidDataException("Viewer response set content does not match its identity.");
        }
        var responseSet = ViewerArtifactJson.DeserializeResponseSet(payload);
        var book = Manifest.Books.FirstOrDefault(candidate => candidate.BookId == responseSet.BookId)
                   ?? throw new InvalidDataException("Viewer response set names a book the package does not carry.");
        // A response set whose book has no review specification fails here with
        // InvalidDataException.
        var spec = ReadReviewSpec(book.BookId);
        var sceneIds = ReadSceneDetails(book.BookId).Select(detail => detail.SceneId).ToHashSet();
        ResponseSetValidator.Validate(responseSet, responseSetId, Manifest.ArtifactId, Manifest.Books, spec, sceneIds);
        return responseSet;
    }

    public IReadOnlyList<ViewerResponseSet> ReadResponseSets() =>
        ResponseSetIds.Select(ReadResponseSet).ToArray();

    public void Dispose() => _archive.Dispose();

    /// <summary>The raw bytes of every entry, in package order; used to rewrite a package.</summary>
    internal IEnumerable<(ZipArchiveEntry Entry, byte[] Content)> ReadAllEntries() =>
        _archive.Entries.Select(entry => (entry, ReadEntry(entry)));

    private static ViewerArtifactArchive Load(ZipArchive archive)
    {
        var zipEntries = archive.Entries;
        // The entry count is bounded before any entry is examined.
        if (zipEntries.Count < ViewerArtifactContract.MinimumRootEntryCount
            || zipEntries.Count > ViewerArtifactContract.MaxPackageEntryCount)
        {
            throw new InvalidDataException("Viewer package entry count is outside the supported range.");
        }

        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        long totalExpandedBytes = 0;
        foreach (var entry in zipEntries)
        {
            // A zip can hold two entries with the same name. Names are compared ordinally, so
            // names that differ only in case are distinct.
            if (!entries.TryAdd(entry.FullName, entry))
            {
                throw new InvalidDataException("Viewer package entry names are duplicated.");
            }
            // The sizes declared by the entries are checked here; ReadEntry enforces them on the
            // bytes actually inflated.
            if (entry.Length > ViewerArtifactContract.MaxEntryExpandedBytes)
            {
                throw new InvalidDataException("Viewer package entry exceeds the expanded size limit.");
            }
            // The running total is checked after each entry, so loading fails at the first entry
            // that crosses the limit.
            totalExpandedBytes += entry.Length;
            if (totalExpandedBytes > ViewerArtifactContract.MaxTotalExpandedBytes)
            {
                throw new InvalidDataException("Viewer package exceeds the expanded size limit.");
            }
        }

        if (!entries.TryGetValue(ViewerArtifactContract.ManifestFileName, out var manifestEntry))
        {
            throw new InvalidDataException("Viewer package has no manifest.");
        }
        // The manifest is inflated only after every declared size has passed the checks.
        var manifestBytes = ReadEntry(manifestEntry);
        var manifest = ViewerArtifactJson.DeserializeManifest(manifestBytes);
        ManifestValidator.Validate(manifest);

        var expected = new HashSet<string>(StringComparer.Ordinal)
        {
            ViewerArtifactContract.ManifestFileName,
            ViewerArtifactContract.AssetsFileName
        };
        foreach (var book in manifest.Books)
        {
            // Every book folder carries the sections the manifest lists, except the asset
            // inventory, which is shared at the root; review-spec.json follows HasReviewSpec.
            foreach (var section in manifest.Sections.Where(section => section.FileName != ViewerArtifactContract.AssetsFileName))
            {
                expected.Add(ViewerArtifactContract.BookSectionEntryName(book.BookId, section.FileName));
            }
            if (book.HasReviewSpec)
            {
                expected.Add(ViewerArtifactContract.BookSectionEntryName(book.BookId, ViewerArtifactContract.ReviewSpecFileName));
            }
        }
        if (expected.Any(name => !entries.ContainsKey(name)))
        {
            throw new InvalidDataException("Viewer package is missing a section its manifest lists.");
        }

        var assetEntryNames = new List<string>();
        var responseEntries = new List<(string Name, Guid Id)>();
        foreach (var name in entries.Keys)
        {
            // Expected entries skip classification. Every other entry must be an asset or a
            // response set, or the package is refused.
            if (expected.Contains(name))
            {
                continue;
            }
            if (name.StartsWith(AssetsEntryPrefix, StringComparison.Ordinal))
            {
                // Asset entries are not inspected here. MediaValidator checks them against the
                // inventory on the first ReadAssets.
                assetEntryNames.Add(name);
            }
            else if (ViewerArtifactContract.TryParseResponseSetEntryName(name, out var responseSetId))
            {
                responseEntries.Add((name, responseSetId));
            }
            else
            {
                throw new InvalidDataException("Viewer package carries an entry its manifest does not account for.");
            }
        }
        if (responseEntries.Count > ViewerArtifactContract.MaxResponseSetCount)
        {
            throw new InvalidDataException("Viewer package carries more response sets than supported.");
        }

        // The artifact identity covers every entry but the response sets, with the manifest's own
        // identity cleared, exactly as it was computed when the package was built.
        var identityEntries = entries
            .Where(pair => !pair.Key.StartsWith(ViewerArtifactContract.ResponsesEntryPrefix, StringComparison.Ordinal))
            .Select(pair => pair.Key == ViewerArtifactContract.ManifestFileName
                ? new ViewerArtifactEntry(pair.Key, ViewerArtifactJson.SerializeManifest(ViewerArtifactIdentity.Normalize(manifest)))
                : new ViewerArtifactEntry(pair.Key, ReadEntry(pair.Value)));
        if (ViewerArtifactIdentity.ComputeArtifactId(identityEntries) != manifest.ArtifactId)
        {
            throw new InvalidDataException("Viewer package content does not match its artifact identity.");
        }

        return new ViewerArtifactArchive(
            archive,
            entries,
            manifest,
            assetEntryNames.ToArray(),
            responseEntries
                .OrderBy(entry => entry.Name, StringComparer.Ordinal)
                .Select(entry => entry.Id)
                .ToArray());
    }

    private T ReadBookSection<T>(Dictionary<Guid, T> cache, Guid bookId, string fileName, Func<byte[], T> read)
    {
        // An unknown book throws KeyNotFoundException before any entry is read.
        RequireBook(bookId);
        if (!cache.TryGetValue(bookId, out var section))
        {
            section = read(ReadEntry(ViewerArtifactContract.BookSectionEntryName(bookId, fileName)));
            // The section is stored only after read returns, so a section that fails validation is
            // never cached and fails again on every call.
            cache[bookId] = section;
        }
        return section;
    }

    private ViewerArtifactBook RequireBook(Guid bookId) =>
        Manifest.Books.FirstOrDefault(book => book.BookId == bookId)
        ?? throw new KeyNotFoundException("Viewer package book identity is unknown.");

    private LibraryViewerSnapshot LibraryOrEmpty(Guid bookId) =>
        Includes(ViewerSectionKind.Library) ? ReadLibrary(bookId) : LibraryViewerSnapshot.Empty;

    private byte[] ReadEntry(string entryName) =>
        _entries.TryGetValue(entryName, out var entry)
            ? ReadEntry(entry)
            : throw new InvalidDataException($"Viewer package has no '{entryName}' entry.");

    /// <summary>
    /// Inflates one entry, refusing more bytes than it declares, so a forged size cannot get past
    /// the limits checked at open.
    /// </summary>
    private static byte[] ReadEntry(ZipArchiveEntry entry)
    {
        using var source = entry.Open();
        // The buffer is sized from the declared length, which Load has already held to
        // MaxEntryExpandedBytes.
        var content = new byte[entry.Length];
        try
        {
            source.ReadExactly(content);
        }
        catch (EndOfStreamException exception)
        {
            throw new InvalidDataException("Viewer package entry is smaller than it declares.", exception);
        }
        // One probe byte past the declared length detects an entry that inflates to more than it
        // claims.
        if (source.ReadByte() != -1)
        {
            throw new InvalidDataException("Viewer package entry is larger than it declares.");
        }
        return content;
    }

    private static MemoryStream BufferWithinLimit(Stream stream)
    {
        var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            buffer.Write(chunk, 0, read);
            // The limit is checked after each chunk, so at most one chunk beyond the limit is
            // buffered before the package is refused.
            if (buffer.Length > ViewerArtifactContract.MaxPackageBytes)
            {
                throw new InvalidDataException("Viewer package exceeds the package size limit.");
            }
        }
        // The buffer is rewound so that ZipArchive reads it from the start.
        buffer.Position = 0;
        return buffer;
    }
}
