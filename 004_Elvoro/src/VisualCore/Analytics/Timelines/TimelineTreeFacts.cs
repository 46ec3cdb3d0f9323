/*
 * Immutable value shapes for a timeline tree: nodes, focus facts and connection facts each carry a
 * list of outcomes, and each outcome lists its subjects, an optional scale, a note and a
 * provenance.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Timelines;

public readonly record struct TimelineTreeOutcome(
    Guid Id,
    string Name,
    string ColorHex,
    ImmutableArray<string> SubjectNames,
    double? Scale,
    string Note,
    string Provenance,
    ImmutableArray<Guid> SubjectTagIds = default);

/// <summary>
/// A defaulted Outcomes is an uninitialized ImmutableArray, which throws when enumerated, so check
/// IsDefault first.
/// </summary>
public readonly record struct TimelineTreeFocusFacts(
    Guid FocusId,
    string Concept,
    string ColorHex,
    ImmutableArray<TimelineTreeOutcome> Outcomes = default,
    bool IsChoice = false);

public readonly record struct TimelineTreeConnectionFacts(
    Guid ConnectionId,
    string Reason,
    ImmutableArray<TimelineTreeOutcome> Outcomes = default);

public readonly record struct TimelineTreeNode(
    Guid Id,
    string Concept,
    string ColorHex,
    ImmutableArray<TimelineTreeOutcome> Outcomes = default,
    bool IsChoice = false,
    bool IsTerminal = false);
