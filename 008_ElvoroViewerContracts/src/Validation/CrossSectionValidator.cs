/*
 * Checks that each Consequence on every Workspace connector names an Outcome node and only Tag
 * nodes present in the Library snapshot, throwing InvalidDataException at the first dangling
 * reference. Id sets are built once per kind from the Library nodes, then each connector's
 * consequences go through a generic membership check driven by selector delegates.
 */
using Elvoro.Viewer.Contracts.Library;
using Elvoro.Viewer.Contracts.Workspace;

namespace Elvoro.Viewer.Contracts.Validation;

/// <summary>
/// Validates references that span Workspace and Library sections.
/// </summary>
internal static class CrossSectionValidator
{
    public static void ValidateConsequenceReferences(WorkspaceViewerSnapshot workspaceSnapshot, LibraryViewerSnapshot librarySnapshot)
    {
        ArgumentNullException.ThrowIfNull(workspaceSnapshot);
        ArgumentNullException.ThrowIfNull(librarySnapshot);

        // Sets are split by kind, so an id that exists only as an Outcome node still fails when
        // used as a subject Tag.
        HashSet<Guid> tagIds = librarySnapshot.Nodes
            .Where(node => node.Kind == ViewerLibraryNodeKind.Tag)
            .Select(node => node.NodeId)
            .ToHashSet();
        HashSet<Guid> outcomeIds = librarySnapshot.Nodes
            .Where(node => node.Kind == ViewerLibraryNodeKind.Outcome)
            .Select(node => node.NodeId)
            .ToHashSet();

        foreach (WorkspaceViewerConnector connector in workspaceSnapshot.Connectors)
        {
            ValidateConsequenceMembership(connector.Consequences, consequence => consequence.OutcomeId, consequence => consequence.SubjectTagIds, outcomeIds, tagIds, "Viewer Workspace connector consequence");
        }
    }

    private static void ValidateConsequenceMembership<TConsequence>(IEnumerable<TConsequence> consequences, Func<TConsequence, Guid> outcomeIdOf, Func<TConsequence, IEnumerable<Guid>> subjectTagIdsOf, IReadOnlySet<Guid> outcomeIds, IReadOnlySet<Guid> tagIds, string context)
    {
        foreach (TConsequence consequence in consequences)
        {
            // The Outcome is tested before the Tags, so a consequence broken both ways reports the
            // Outcome message.
            if (!outcomeIds.Contains(outcomeIdOf(consequence)))
            {
                throw new InvalidDataException(context + " references an Outcome missing from the Library section.");
            }

            // An empty subject list passes, since Any over no ids returns false.
            if (subjectTagIdsOf(consequence).Any(subjectId => !tagIds.Contains(subjectId)))
            {
                throw new InvalidDataException(context + " references a Tag missing from the Library section.");
            }
        }
    }
}
