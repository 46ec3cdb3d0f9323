/*
 * Gathers graph issues, each a code with an optional focus id or edge endpoints, into an immutable
 * result that counts as valid only when no issue was recorded.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Graph;

public sealed record FocusGraphValidationIssue(
    FocusGraphIssueCode Code, Guid? FocusId = null, Guid? FromId = null, Guid? ToId = null);

public sealed record FocusGraphValidationResult
{
    public FocusGraphValidationResult(IEnumerable<FocusGraphValidationIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(issues);
        Issues = issues.ToArray().ToImmutableArray();
    }

    public ImmutableArray<FocusGraphValidationIssue> Issues { get; }
    public bool IsValid => Issues.IsEmpty;
}
