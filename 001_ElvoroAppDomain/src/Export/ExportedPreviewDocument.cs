using Elvoro.VisualCore.Text;

namespace Elvoro.AppDomain.Export;

/// <summary>
/// Plain text plus AppDomain-owned formatting instructions for preview clients.
/// </summary>
public sealed record ExportedPreviewDocument(
  string Text,
  IReadOnlyList<FormatRun> Runs);
