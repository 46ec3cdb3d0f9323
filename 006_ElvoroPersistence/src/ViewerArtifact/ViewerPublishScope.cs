using Elvoro.Viewer.Contracts;

namespace Elvoro.Persistence.ViewerArtifact;

/// <summary>
/// The sections an author chose to publish in a viewer artifact. No selection means every
/// section; a selection is kept as a set, so repeats count once, and <see cref="Kinds"/> lists it
/// in the enum's own order so the same choice always yields the same manifest.
/// </summary>
internal sealed class ViewerPublishScope
{
    private readonly HashSet<ViewerSectionKind> _kinds;

    private ViewerPublishScope(IEnumerable<ViewerSectionKind> kinds)
    {
        _kinds = [.. kinds];
        Kinds = Array.AsReadOnly(_kinds.Order().ToArray());
    }

    public IReadOnlyCollection<ViewerSectionKind> Kinds { get; }

    public static ViewerPublishScope From(IReadOnlyCollection<ViewerSectionKind>? includedSections)
    {
        if (includedSections is null)
            return new ViewerPublishScope(Enum.GetValues<ViewerSectionKind>());
        // An undefined value would be written into the manifest as a section nobody can read.
        if (includedSections.Any(static kind => !Enum.IsDefined(kind)))
            throw new ArgumentOutOfRangeException(nameof(includedSections), "Viewer publish scope names an unknown section.");
        return new ViewerPublishScope(includedSections);
    }

    public bool Includes(ViewerSectionKind kind) => _kinds.Contains(kind);
}
