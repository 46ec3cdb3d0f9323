using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;

namespace Elvoro.AppDomain.Workspace.Items.Consequences;

/// <summary>
/// One consequence recorded on a scene or a focus connection: an <see cref="Outcomes.Outcome"/>
/// that befalls its subject tags, with an optional scale and note. Consequences are replaced, not
/// edited, so every value is read-only.
/// </summary>
public sealed class ConsequenceData : Identity<ConsequenceData, ConsequenceId>
{
    public ConsequenceData(
        ConsequenceId id,
        OutcomeId parentOutcomeId,
        IReadOnlyList<TagId> subjectTagIds,
        double? scale,
        string? text)
        : base(id)
    {
        ArgumentNullException.ThrowIfNull(subjectTagIds);
        OutcomeId = parentOutcomeId;
        // Copied so a caller's list changing later does not change the consequence.
        SubjectTagIds = subjectTagIds.ToArray();
        Scale = scale;
        Text = text;
    }

    /// <summary>
    /// Gets a new id.
    /// </summary>
    public ConsequenceData(OutcomeId parentOutcomeId, IReadOnlyList<TagId> subjectTagIds, double? scale, string? text)
        : this(ConsequenceId.New(), parentOutcomeId, subjectTagIds, scale, text)
    {
    }

    /// <summary>The outcome this consequence applies.</summary>
    public OutcomeId OutcomeId { get; }

    /// <summary>The tags the outcome befalls, in the order they were chosen.</summary>
    public IReadOnlyList<TagId> SubjectTagIds { get; }

    /// <summary>The magnitude, or null when the consequence has none.</summary>
    public double? Scale { get; }

    /// <summary>The author's note, or null when there is none.</summary>
    public string? Text { get; }
}
