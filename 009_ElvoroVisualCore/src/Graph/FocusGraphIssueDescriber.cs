/*
 * Turns a collection of graph validation issues into one short sentence for writers. Describe
 * groups the issues by code, orders the groups by a fixed severity rank, and asks DescribeCode for
 * one phrase per code. Codes tied to specific focuses go through DescribeFocusGroup, which can
 * name only the first focus, using the optional resolver the caller supplies. The first two
 * phrases are written out and any others are only counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvoro.VisualCore.Graph;

/// <summary>
/// Writer-facing translations of graph invariant violations. Stable issue codes
/// remain the contract; prose can therefore serve authors without becoming a
/// second source of truth and forcing semantic layers to parse English.
/// </summary>
public static class FocusGraphIssueDescriber
{
    /// <summary>
    /// Number of per-code phrases written out in full; any further codes are only counted, so
    /// raising this makes messages for large edits longer.
    /// </summary>
    private const int MaximumDetailedIssueCount = 2;

    /// <summary>
    /// The optional resolver maps a focus id to a display name; without a resolver, or when it
    /// returns a blank name, the text falls back to generic wording.
    /// </summary>
    public static string Describe(
        IEnumerable<FocusGraphValidationIssue> issues,
        Func<Guid, string?>? resolveFocusName = null)
    {
        ArgumentNullException.ThrowIfNull(issues);

        // Each distinct code gives one description, not each issue, so five issues sharing a code
        // yield one phrase. Groups sort by SeverityRank and then by enum value, which only breaks
        // ties among codes that SeverityRank sends to int.MaxValue.
        var descriptions = issues
            .GroupBy(issue => issue.Code)
            .OrderBy(group => SeverityRank(group.Key))
            .ThenBy(group => group.Key)
            .Select(group => DescribeCode(
                group.Key,
                [.. group],
                resolveFocusName))
            .ToList();
        // Reached only when the input sequence is empty, so a caller never gets an empty string.
        if (descriptions.Count == 0)
        {
            return "The edit would create a story-graph problem.";
        }

        // Example: with five codes, the two highest-ranked phrases are joined with "; " and
        // additionalIssueCount is 3, giving "A; B; and 3 more". With two or fewer codes the count
        // is zero or negative, so only the joined phrases are returned.
        var first = string.Join(
            "; ",
            descriptions.Take(MaximumDetailedIssueCount));
        var additionalIssueCount = descriptions.Count - MaximumDetailedIssueCount;
        return additionalIssueCount <= 0
            ? first
            : $"{first}; and {additionalIssueCount} more";
    }

    /// <summary>
    /// A lower rank comes earlier in the message. Reachability and ending problems lead, structural
    /// and connection problems follow, and any unlisted code sorts last.
    /// </summary>
    private static int SeverityRank(FocusGraphIssueCode code) =>
        code switch
        {
            FocusGraphIssueCode.FocusCannotReachValidTerminal => 0,
            FocusGraphIssueCode.FocusNotReachableFromRoot => 1,
            FocusGraphIssueCode.TerminalDoesNotEndAtTimelineEnd => 2,
            FocusGraphIssueCode.MissingRoot => 3,
            FocusGraphIssueCode.UnknownRoot => 4,
            FocusGraphIssueCode.ChoiceRoot => 5,
            FocusGraphIssueCode.DuplicateFocusId => 6,
            FocusGraphIssueCode.InvalidFocusLength => 7,
            FocusGraphIssueCode.FocusStartsBeforeRoot => 8,
            FocusGraphIssueCode.FocusEndsAfterTimelineEnd => 9,
            FocusGraphIssueCode.UnknownConnectionSource => 10,
            FocusGraphIssueCode.UnknownConnectionTarget => 11,
            FocusGraphIssueCode.SelfConnection => 12,
            FocusGraphIssueCode.MergePointOutsideTargetFocus => 13,
            _ => int.MaxValue,
        };

    /// <summary>
    /// Codes whose issues carry focus ids hand DescribeFocusGroup four wordings: singular and
    /// plural suffixes that follow a quoted name, and generic singular and plural sentences used
    /// when no name is available. The other codes get a fixed sentence, however many issues share
    /// the code.
    /// </summary>
    private static string DescribeCode(
        FocusGraphIssueCode code,
        IReadOnlyList<FocusGraphValidationIssue> issues,
        Func<Guid, string?>? resolveFocusName) =>
        code switch
        {
            FocusGraphIssueCode.FocusCannotReachValidTerminal =>
                DescribeFocusGroup(
                    issues,
                    resolveFocusName,
                    "would lose every route to an ending",
                    "would lose every route to an ending",
                    "A focus would lose every route to an ending",
                    "focuses would lose every route to an ending"),
            FocusGraphIssueCode.FocusNotReachableFromRoot =>
                DescribeFocusGroup(
                    issues,
                    resolveFocusName,
                    "would no longer be reachable from the story's start",
                    "would no longer be reachable from the story's start",
                    "A focus would no longer be reachable from the story's start",
                    "focuses would no longer be reachable from the story's start"),
            FocusGraphIssueCode.TerminalDoesNotEndAtTimelineEnd =>
                DescribeFocusGroup(
                    issues,
                    resolveFocusName,
                    "would become an ending that stops before the end of the story",
                    "would become endings that stop before the end of the story",
                    "A focus would become an ending that stops before the end of the story",
                    "focuses would become endings that stop before the end of the story"),
            FocusGraphIssueCode.MissingRoot =>
                "The story has no starting focus",
            FocusGraphIssueCode.UnknownRoot =>
                "The story's starting focus no longer exists",
            FocusGraphIssueCode.ChoiceRoot =>
                "The story's starting focus cannot be a choice",
            FocusGraphIssueCode.DuplicateFocusId =>
                "A focus identity is duplicated",
            FocusGraphIssueCode.InvalidFocusLength =>
                DescribeFocusGroup(
                    issues,
                    resolveFocusName,
                    "would have no usable length",
                    "would have no usable length",
                    "A focus would have no usable length",
                    "focuses would have no usable length"),
            FocusGraphIssueCode.FocusStartsBeforeRoot =>
                DescribeFocusGroup(
                    issues,
                    resolveFocusName,
                    "would start before the story's start",
                    "would start before the story's start",
                    "A focus would start before the story's start",
                    "focuses would start before the story's start"),
            FocusGraphIssueCode.FocusEndsAfterTimelineEnd =>
                DescribeFocusGroup(
                    issues,
                    resolveFocusName,
                    "would extend beyond the end of the story",
                    "would extend beyond the end of the story",
                    "A focus would extend beyond the end of the story",
                    "focuses would extend beyond the end of the story"),
            FocusGraphIssueCode.UnknownConnectionSource =>
                "A connection would start from a missing focus",
            FocusGraphIssueCode.UnknownConnectionTarget =>
                "A connection would point to a missing focus",
            FocusGraphIssueCode.SelfConnection =>
                DescribeFocusGroup(
                    issues,
                    resolveFocusName,
                    "would connect to itself",
                    "would connect to itself",
                    "A focus would connect to itself",
                    "focuses would connect to themselves"),
            FocusGraphIssueCode.MergePointOutsideTargetFocus =>
                "A connection's merge point would lie outside its target focus",
            _ => "The edit would create another story-graph problem.",
        };

    private static string DescribeFocusGroup(
        IReadOnlyList<FocusGraphValidationIssue> issues,
        Func<Guid, string?>? resolveFocusName,
        string namedSingularSuffix,
        string namedPluralSuffix,
        string genericSingular,
        string genericPlural)
    {
        // Issues without a focus id are dropped, and a repeated id counts once. Ids keep the order
        // in which they first appear, so the first issue's focus is the one that gets named.
        var focusIds = issues
            .Select(issue => issue.FocusId)
            .Where(focusId => focusId.HasValue)
            .Select(focusId => focusId!.Value)
            .Distinct()
            .ToList();
        // Several issues still fall back to the generic singular sentence when none of them
        // carries a focus id.
        if (focusIds.Count == 0)
        {
            return genericSingular;
        }

        // Only the first id is resolved; if it has no usable name, the other ids are not tried.
        var firstName = ResolveFocusName(resolveFocusName, focusIds[0]);
        if (focusIds.Count == 1)
        {
            return firstName is null
                ? genericSingular
                : $"'{firstName}' {namedSingularSuffix}";
        }

        // Example: three ids whose first resolves to Harbor give "'Harbor' and 2 other focuses"
        // plus the plural suffix. If that name is unresolved, the result is "3 focuses" plus the
        // generic plural.
        return firstName is null
            ? $"{focusIds.Count} {genericPlural}"
            : $"'{firstName}' and {focusIds.Count - 1} other focuses {namedPluralSuffix}";
    }

    private static string? ResolveFocusName(
        Func<Guid, string?>? resolveFocusName,
        Guid focusId)
    {
        // A null resolver, a null result or a whitespace-only name all yield null, which callers
        // treat as unnamed; real names are trimmed before they are quoted.
        var name = resolveFocusName?.Invoke(focusId);
        return string.IsNullOrWhiteSpace(name)
            ? null
            : name.Trim();
    }
}
