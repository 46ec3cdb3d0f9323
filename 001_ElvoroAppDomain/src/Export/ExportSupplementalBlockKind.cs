namespace Elvoro.AppDomain.Export;

/// <summary>
/// Classifies a supplemental export block by how the exporter should style it.
/// </summary>
internal enum ExportSupplementalBlockKind
{
    /// <summary>A section heading (e.g. "Comments", "Annotations", "Reader Answers").</summary>
    Heading,

    /// <summary>A short labelled value under a heading.</summary>
    Label,

    /// <summary>Free-form body text.</summary>
    Prose,
}
