/*
 * Converts image assets to records and back. When a project root is configured, file paths are
 * stored relative to that root and turned back into absolute paths on load. Extract registers each
 * asset under both ImageAsset and IAssetExplore, so folder wiring can resolve it through either
 * type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos.Library;
using Elvoro.Persistence.Registry;

namespace Elvoro.Persistence.Serializers.Library;

internal sealed class ImageAssetSerializer : EntitySerializer<ImageAsset, ImageAssetDto>
{
    /// <summary>
    /// When this is null or empty, ToRelative and ToAbsolute both return the path unchanged.
    /// </summary>
    private readonly string? _projectRoot;

    public ImageAssetSerializer(string? projectRoot = null) => _projectRoot = projectRoot;

    public override int Layer => 0;   // genuine leaf
    public override string RecordKind => "entity.image-asset";

    protected override ImageAssetDto Serialize(ImageAsset domain) =>
        new()
        {
            Id = domain.Id.Value,
            LocalPath = ToRelative(domain.LocalPath),
            DisplayName = domain.DisplayName,
            MimeType = domain.MimeType,
            Width = domain.Width,
            Height = domain.Height,
            IsVector = domain.IsVector,
            Kind = domain.Kind,
            AltText = domain.AltText,
            Version = domain.Version,
            CreatedAt = domain.CreatedAt,
        };

    protected override ImageAsset Extract(ImageAssetDto dto, ObjectPool pool)
    {
        var entity = new ImageAsset(new AssetId(dto.Id))
        {
            LocalPath = ToAbsolute(dto.LocalPath),
            DisplayName = dto.DisplayName,
            MimeType = dto.MimeType,
            Width = dto.Width,
            Height = dto.Height,
            IsVector = dto.IsVector,
            Kind = dto.Kind,
            AltText = dto.AltText,
            Version = dto.Version,
            CreatedAt = dto.CreatedAt,
        };
        pool.Register<ImageAsset>(entity.Id.Value, entity);
        pool.RegisterAlso<IAssetExplore>(entity.Id.Value, entity);
        return entity;
    }

    /// <summary>
    /// Only rooted paths are converted. Null, empty or already relative paths return as given.
    /// </summary>
    private string? ToRelative(string? path)
    {
        if (string.IsNullOrEmpty(_projectRoot) || string.IsNullOrEmpty(path))
            return path;
        if (!Path.IsPathRooted(path))
            return path;

        var rootFull = Path.GetFullPath(_projectRoot);
        var fileFull = Path.GetFullPath(path);
        // For example, root /proj and file /proj/img/a.png give "img/a.png".
        var rel = Path.GetRelativePath(rootFull, fileFull);
        // A file outside the root produces a ".." prefix, and a path on another volume can come
        // back rooted. In both cases the original absolute path is kept.
        if (rel.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(rel))
            return path;
        return rel.Replace('\\', '/');
    }

    /// <summary>
    /// Stored paths are expected to be relative. A rooted one throws a PersistenceException instead
    /// of being used as-is.
    /// </summary>
    private string? ToAbsolute(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return path;
        if (Path.IsPathRooted(path))
            throw new Elvoro.Persistence.SaveFeatures.PersistenceException(
                $"Image asset {path} uses a rooted stored path; canonical asset paths must be sidecar-relative.",
                "extract canonical ImageAsset record",
                null);
        if (string.IsNullOrEmpty(_projectRoot))
            return path;
        // GetFullPath also collapses segments. For example, root /proj and "img/../a.png" give
        // /proj/a.png.
        return Path.GetFullPath(Path.Combine(_projectRoot, path));
    }

    protected override IEnumerable<ImageAsset> CollectFrom(Elvoro.AppDomain.Project.ProjectManager project) =>
        Elvoro.Persistence.Sqlite.ImageAssetGraphCollector.CollectAll(project);
}
