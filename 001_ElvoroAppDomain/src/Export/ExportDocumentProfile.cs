namespace Elvoro.AppDomain.Export;

/// <summary>
/// The structural shape of an exported document.
/// </summary>
public enum ExportDocumentProfile
{
    /// <summary>A planning packet.</summary>
    PlanningPacket,

    /// <summary>A manuscript.</summary>
    Manuscript,
}
