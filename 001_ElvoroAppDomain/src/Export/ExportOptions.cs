namespace Elvoro.AppDomain.Export;

/// <summary>
/// Options captured when the writer asks for an export: what to include, which
/// folders to cover, and how the document is laid out.
/// </summary>
public sealed record ExportOptions(ExportDetail Detail,
                                   bool OnScreenOnly,
                                   IReadOnlySet<Guid>? RequiredSceneDataIds = null,
                                   IReadOnlySet<Guid>? FolderScope = null,
                                   ExportDocumentProfile DocumentProfile = ExportDocumentProfile.PlanningPacket,
                                   ExportTextAlignment TextAlignment = ExportTextAlignment.Preserve,
                                   bool IncludeUndraftedManuscriptOutlines = false,
                                   bool InsertManuscriptSceneBreaks = false,
                                   string DocumentFontFamily = "",
                                   double DocumentFontSize = 12d,
                                   double DocumentLineSpacing = 1d,
                                   bool DocumentFirstLineIndent = false,
                                   bool IncludeFountainMetadataSceneHeadings = false,
                                   bool IncludeDocxComments = false,
                                   bool IncludeBackgroundNotes = false,
                                   IReadOnlySet<Guid>? BackgroundNoteFolderScope = null,
                                   bool IncludeLibraryReference = false);
