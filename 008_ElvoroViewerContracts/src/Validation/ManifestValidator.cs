/*
 * Checks that a viewer artifact manifest is complete and consistent before it is used, and throws
 * InvalidDataException at the first rule it breaks. It checks, in order, the format version, the
 * project display name, the artifact identity and the book catalogue. Next it checks the
 * included-sections checklist, then the section inventory. The inventory must hold four fixed
 * files at fixed versions, plus one file for each optional kind the checklist includes. A final
 * count check rejects any entry that is duplicated or unknown.
 */
using System;
using System.IO;
using System.Linq;

namespace Elvoro.Viewer.Contracts.Validation;

internal static class ManifestValidator
{
    public static void Validate(ViewerArtifactManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Only format version 3 is accepted; any other value, higher or lower, is rejected.
        if (manifest.ViewerFormatVersion != 3)
        {
            throw new InvalidDataException($"Viewer format version {manifest.ViewerFormatVersion} is unsupported.");
        }
        // Only null is rejected here, and the display name gets no whitespace check, unlike book
        // names.
        if (manifest.ProjectDisplayName == null)
        {
            throw new InvalidDataException("Viewer project display name is missing.");
        }
        if (manifest.ArtifactId == Guid.Empty)
        {
            throw new InvalidDataException("Viewer manifest carries no artifact identity.");
        }
        // The null and length tests short-circuit before Any runs, and Any rejects null books
        // before the Distinct step reads BookId. For example, 3 books with 2 sharing an id give a
        // distinct count of 2, which differs from 3 and so fails.
        if (manifest.Books == null || manifest.Books.Length == 0 || manifest.Books.Length > 100 ||
            manifest.Books.Any(book => book == null || book.BookId == Guid.Empty || string.IsNullOrWhiteSpace(book.Name)) ||
            manifest.Books.Select(book => book.BookId).Distinct().Count() != manifest.Books.Length)
        {
            throw new InvalidDataException("Viewer manifest book catalogue is invalid.");
        }
        // The checklist is validated first because the optional-section loop below relies on the
        // returned set.
        var included = ValidateIncludedSections(manifest.IncludedSections);
        // Null sections are rejected here so that RequireSection can read FileName on every
        // candidate without failing.
        if (manifest.Sections == null || manifest.Sections.Any(section => section == null))
        {
            throw new InvalidDataException("Viewer manifest section inventory is incomplete.");
        }
        RequireSection(manifest.Sections, "scene-details.json", 1);
        RequireSection(manifest.Sections, "workspace.json", 2);
        RequireSection(manifest.Sections, "documents.json", 1);
        RequireSection(manifest.Sections, "assets.json", 1);
        // The count starts at the four fixed sections required above.
        var expectedSectionCount = 4;
        foreach (var kind in ViewerArtifactContract.OptionalFileSectionKinds)
        {
            var (fileName, version) = ViewerArtifactContract.OptionalSectionFile(kind);
            // An included optional kind must have its file at the version the contract gives, and
            // an excluded kind's file must be absent.
            if (included.Contains(kind))
            {
                RequireSection(manifest.Sections, fileName, version);
                expectedSectionCount++;
            }
            else if (manifest.Sections.Any(section => section.FileName == fileName))
            {
                throw new InvalidDataException($"Viewer manifest carries a '{fileName}' entry that is not in its included-sections checklist.");
            }
        }
        // RequireSection finds only the first match, so this count catches duplicates and unlisted
        // files. For example, with two optional kinds included the expected count is 6, and a
        // second "workspace.json" makes it 7, which fails.
        if (manifest.Sections.Length != expectedSectionCount)
        {
            throw new InvalidDataException("Viewer manifest section inventory does not match its publish scope.");
        }
    }

    /// <summary>
    /// The recipient's table of contents: each listed kind must be known
    /// and listed only once, and must come with its prerequisite.
    /// </summary>
    private static System.Collections.Generic.HashSet<ViewerSectionKind> ValidateIncludedSections(
        ViewerSectionKind[] includedSections)
    {
        if (includedSections == null)
        {
            throw new InvalidDataException("Viewer manifest publish-scope checklist is missing.");
        }
        var included = new System.Collections.Generic.HashSet<ViewerSectionKind>();
        foreach (var kind in includedSections)
        {
            // Enum.IsDefined rejects numeric values that match no declared member, and HashSet.Add
            // returns false for a kind that is already listed.
            if (!Enum.IsDefined(kind) || !included.Add(kind))
            {
                throw new InvalidDataException("Viewer manifest publish-scope checklist is invalid or duplicated.");
            }
        }
        // Prerequisites are checked only after the whole set is built, so the order of kinds in
        // the array does not matter.
        foreach (var kind in included)
        {
            if (ViewerArtifactContract.PrerequisiteFor(kind) is { } prerequisite && !included.Contains(prerequisite))
            {
                throw new InvalidDataException($"Viewer manifest includes '{kind}' without its '{prerequisite}' prerequisite.");
            }
        }
        return included;
    }

    private static void RequireSection(
        System.Collections.Generic.IReadOnlyCollection<ViewerArtifactSection> sections,
        string fileName,
        int version)
    {
        // Matching is ordinal and case-sensitive, so "Assets.json" does not satisfy "assets.json".
        var section = sections.FirstOrDefault(candidate => string.Equals(candidate.FileName, fileName, StringComparison.Ordinal));
        if (section == null || section.Version != version)
        {
            throw new InvalidDataException("Viewer manifest section name or version is unsupported.");
        }
    }
}
