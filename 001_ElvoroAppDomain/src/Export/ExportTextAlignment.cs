namespace Elvoro.AppDomain.Export;

/// <summary>
/// App-owned paragraph alignment vocabulary. This deliberately stops at the Export
/// boundary: Export maps these values to OpenXML alignment tokens, while Core, Text,
/// Workspace, UI contracts, avnconv, and HTML or RTF export semantics stay untouched.
/// </summary>
public enum ExportTextAlignment
{
    /// <summary>
    /// Preserve keeps whatever alignment the source paragraph already has; the other four each map
    /// to one OpenXML alignment token.
    /// </summary>
    Preserve,
    Left,
    Center,
    Right,
    Justify
}
