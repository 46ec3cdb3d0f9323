namespace Elvoro.AppDomain.Export;

/// <summary>
/// How much text is included per scene, independent of the document's structural profile.
/// </summary>
public enum ExportDetail
{
    /// <summary>Titles only — the most compressed view.</summary>
    Outline,

    /// <summary>Scene-level synopsis text.</summary>
    Synopsis,

    /// <summary>Full scene text.</summary>
    Full,
}
