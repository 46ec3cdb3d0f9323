/*
 * Immutable records for story-link view data: labelled groups of entries, and entries paired with
 * integer scores.
 */
using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.TagReading;

public sealed record StoryLinkRelationshipGroupVm(
    string Label,
    IReadOnlyList<StoryLinkEntryVm> Entries);

public sealed record InitialRelationshipEntryVm(
    StoryLinkEntryVm Target,
    int Score);
