/*
 * Plain settings holders for remembered export options. ExportSettingsDefaults keeps one options
 * object per export target, each starting as its own fresh instance so none is null until a caller
 * replaces it. The document, website and viewer classes carry the per-format choices and their
 * starting values, with no validation of their own.
 */
using System.Collections.Generic;

namespace Elvoro.AppDomain.Settings;

/// <summary>
/// The default options for each export format, remembered between exports.
/// </summary>
public sealed class ExportSettingsDefaults
{
   public ExportDocumentSettings Markdown { get; set; } = new();

   public ExportDocumentSettings Docx { get; set; } = new();

   public ExportDocumentSettings Fountain { get; set; } = new();

   public ExportDocumentSettings Scrivener { get; set; } = new();

   public ExportWebsiteSettings StoryPresentation { get; set; } = new();

   /// <summary>
   /// Viewer and ReaderPackageViewer share a type but get separate instances, so a change to one
   /// leaves the other alone.
   /// </summary>
   public ViewerExportSettings Viewer { get; set; } = new();

   public ViewerExportSettings ReaderPackageViewer { get; set; } = new();
}

public sealed class ExportDocumentSettings
{
   public Export.ExportDocumentProfile DocumentProfile { get; set; } = Export.ExportDocumentProfile.Manuscript;

   public Export.ExportDetail Detail { get; set; } = Export.ExportDetail.Synopsis;

   public bool OnScreenOnly { get; set; }

   public bool IncludeBackgroundNotes { get; set; }

   public bool IncludeLibraryReference { get; set; }

   public bool IncludeUndraftedManuscriptOutlines { get; set; }

   public Export.ExportTextAlignment TextAlignment { get; set; }

   public string? DocumentFontFamily { get; set; }

   public bool DocumentFirstLineIndent { get; set; }

   public double DocumentFontSize { get; set; } = 12;

   public double DocumentLineSpacing { get; set; } = 1;

   public bool InsertManuscriptSceneBreaks { get; set; } = true;

   public bool IncludeFountainMetadataSceneHeadings { get; set; }

   public bool IncludeDocxComments { get; set; }

   /// <summary>
   /// The selected timeline and the two folder lists start as null, unlike the format objects
   /// above, so readers must handle a missing value.
   /// </summary>
   public string? SelectedTimelineId { get; set; }

   public List<string>? CheckedFolderIds { get; set; }

   public List<string>? BackgroundNoteCheckedFolderIds { get; set; }
}

public sealed class ExportWebsiteSettings
{
   /// <summary>
   /// The four content flags start true, while the publish and separate flags below start false.
   /// </summary>
   public bool IncludeManuscript { get; set; } = true;

   public bool IncludeTags { get; set; } = true;

   public bool IncludeNotes { get; set; } = true;

   public bool IncludeImages { get; set; } = true;

   public bool PublishAsFolder { get; set; }

   public bool SeparateScenes { get; set; }

   public bool SeparateTags { get; set; }

   public bool SeparateNotes { get; set; }

   /// <summary>
   /// A free string with no check here, so any stored value is kept as given.
   /// </summary>
   public string Appearance { get; set; } = "System";

   public string? FontFamily { get; set; }
}

public sealed class ViewerExportSettings
{
   public List<string>? IncludedSections { get; set; }

   public string? PresetKey { get; set; }

   public string? SelectedBookId { get; set; }
}
