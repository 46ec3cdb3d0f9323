/*
 * Immutable records nest a titled presentation into lists of scenes, tags and notes, and each
 * scene holds its consequences; equality compares fields, but lists compare by reference.
 */
using System.Collections.Generic;

namespace Elvoro.Persistence.ReadableExport;

public sealed record ReadableWebsitePresentation(
    string Title,
    IReadOnlyList<ReadableWebsiteScene> Manuscript,
    IReadOnlyList<ReadableWebsiteTag> Tags,
    IReadOnlyList<ReadableWebsiteNote> Notes)
{
    /// <summary>
    /// Created once and shared by every caller, with the title Story and empty lists.
    /// </summary>
    public static ReadableWebsitePresentation Empty { get; } = new(
        Title: "Story",
        Manuscript: [],
        Tags: [],
        Notes: []);
}

public sealed record ReadableWebsiteScene(
    string Title,
    string Markdown,
    IReadOnlyList<ReadableWebsiteConsequence> Consequences);

/// <summary>
/// Scale is nullable, so a consequence may have no scale.
/// </summary>
public sealed record ReadableWebsiteConsequence(
    string KindName,
    IReadOnlyList<string> SubjectNames,
    double? Scale,
    string Markdown);
