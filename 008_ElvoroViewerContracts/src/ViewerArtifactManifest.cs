namespace Elvoro.Viewer.Contracts;

/// <summary>
/// The package's table of contents, stored as manifest.json. ArtifactId is derived from the
/// package content with this member cleared, see <see cref="ViewerArtifactIdentity"/>.
/// </summary>
public sealed record ViewerArtifactManifest(
    int ViewerFormatVersion,
    Guid ArtifactId,
    string ProjectDisplayName,
    ViewerArtifactSection[] Sections,
    ViewerSectionKind[] IncludedSections,
    ViewerArtifactBook[] Books);

/// <summary>
/// One section file every book folder carries, with the version its content was written in.
/// </summary>
public sealed record ViewerArtifactSection(string FileName, int Version);

/// <summary>
/// One book in the package; its sections live under books/{BookId:N}/. HasReviewSpec tells
/// whether the book folder carries review-spec.json.
/// </summary>
public sealed record ViewerArtifactBook(Guid BookId, string Name, bool HasReviewSpec);
