using System.IO;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.GlobalSupport.Structures;

/// <summary>
/// One imported picture (a photograph or, later, a line drawing). The file bytes are
/// deliberately not stored here — <see cref="LocalPath"/> points into the project's
/// local library folder.
/// </summary>
public class ImageAsset : Identity<ImageAsset, AssetId>, IAssetExplore, IRecyclable
{
  /// <summary>MIME type assumed for an imported file until something reports otherwise.</summary>
  public const string DefaultMimeType = "application/octet-stream";

  /// <summary>Version token carried by the original import; processed derivatives later get their own.</summary>
  public const string InitialVersion = "v1";

  /// <summary>
  /// The id is fixed at construction; LocalPath must be set by the initializer because it is
  /// required.
  /// </summary>
  public ImageAsset(AssetId id) : base(id)
  {
  }

  /// <summary>Absolute path of the bytes in the library folder. The library references, never owns.</summary>
  public required string LocalPath { get; set; }

  /// <summary>A human label chosen at import, when the file's own name doesn't describe the picture.</summary>
  public string? DisplayName { get; set; }

  /// <summary>MIME type (e.g. "image/jpeg") so bytes stay typed after they leave the local file.</summary>
  public string MimeType { get; set; } = DefaultMimeType;

  /// <summary>Advisory pixel width, read from the file at import. Null when the file didn't report one.</summary>
  public int? Width { get; set; }

  /// <summary>Advisory pixel height, read from the file at import. Null when the file didn't report one.</summary>
  public int? Height { get; set; }

  /// <summary>Version token for offline sync: bump it when the bytes change so a stale copy is detectable.</summary>
  public string Version { get; set; } = InitialVersion;

  /// <summary>
  /// True for vector pictures; Width and Height then stay advisory like for raster files.
  /// </summary>
  public bool IsVector { get; set; }

  /// <summary>The pipeline category (photo/diagram/artwork).</summary>
  public AssetKind Kind { get; set; }

  /// <summary>Alt text for accessibility and exports; null until added.</summary>
  public string? AltText { get; set; }

  /// <summary>
  /// When the picture was imported. Stored as an
  /// UTC-anchored <see cref="DateTimeOffset"/> so it can be persisted as a
  /// timestamp and sorted against the other media kinds.
  /// </summary>
  public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

  /// <summary>
  /// True while the bytes are reachable; false once a library recycle/delete hides it.
  /// The runtime object is born available.
  /// </summary>
  public bool IsAvailable { get; set; } = true;

  // ---- Display-facing surface ----
  /// <summary>Click-to-rename label; when left empty the file's own name is the label.</summary>
  public string DisplayLabel => string.IsNullOrWhiteSpace(DisplayName) ? Path.GetFileName(LocalPath) : DisplayName;

  /// <summary>
  /// Renaming through IName sets DisplayName, while reading returns DisplayLabel, so the file name
  /// is read back when no label was set.
  /// </summary>
  string? IName.Name
  {
    get => DisplayLabel;
    // Assigning null or whitespace clears the label and makes the file name visible again.
    set => DisplayName = value;
  }
}
