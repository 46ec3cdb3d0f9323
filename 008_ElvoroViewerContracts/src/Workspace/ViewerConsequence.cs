namespace Elvoro.Viewer.Contracts.Workspace;

/// <summary>
/// Connector-owned Consequence content referencing a Library Outcome and subject Tags.
/// </summary>
public sealed record ViewerConsequence(Guid OutcomeId, Guid[] SubjectTagIds, double? Scale, string Text);
