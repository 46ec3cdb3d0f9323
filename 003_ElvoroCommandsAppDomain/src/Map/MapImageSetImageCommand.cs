/*
 * Sets or clears the image asset shown by a map image, restoring the previous asset on undo.
 * Admission records the asset currently assigned. The validation and undo-preparation hooks call
 * the resolvers up front, so a missing map image or asset fails before any change. Execute and
 * undo resolve an asset id to an ImageAsset at that moment, a null id clearing the image. The
 * shadow copy acts on a shallow clone of the map image but shares the asset resolver.
 */
using System;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Project;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Map
{
    public sealed class MapImageSetImageCommand : Command
    {
        private readonly Guid _mapImageId;
        private readonly AssetId? _newAssetId;
        private readonly Func<AssetId, ImageAsset> _resolveAsset;
        private readonly Func<MapImage> _resolveMapImage;
        private AssetId? _originalAssetId;

        public MapImageSetImageCommand(Func<MapManager> resolveManager, Func<AssetId, ImageAsset> resolveAsset,
            Guid mapImageId, AssetId? newAssetId) :
            this(
                () => resolveManager().Maps.GetById(mapImageId),
                resolveAsset,
                mapImageId,
                newAssetId)
        {
        }

        /// <summary>
        /// Assets are looked up through ImageAssetHomes with the library and recycle bin, and an id
        /// that resolves to nothing throws a HighLevelValidateException naming the id.
        /// </summary>
        public MapImageSetImageCommand(MapManager manager, LibraryManager library, RecycleBin recycle, Guid mapImageId,
            AssetId? newAssetId) : this(
            () => manager,
            id => ImageAssetHomes.Resolve(library, recycle, id) ??
                  throw new HighLevelValidateException($"Asset '{id.Value:D}' is not resolvable."),
            mapImageId,
            newAssetId)
        {
        }

        private MapImageSetImageCommand(Func<MapImage> resolveMapImage, Func<AssetId, ImageAsset> resolveAsset,
            Guid mapImageId, AssetId? newAssetId)
        {
            _resolveMapImage = resolveMapImage;
            _resolveAsset = resolveAsset;
            _mapImageId = mapImageId;
            _newAssetId = newAssetId;
        }

        protected override void ValidateResolution()
        {
            base.ValidateResolution();
            _ = _resolveMapImage();
            var newAssetId = _newAssetId;
            if (newAssetId is not null)
            {
                var _ = _resolveAsset(newAssetId.Value);
            }
            // The original asset is checked too, since undo resolves it again.
            var originalAssetId = _originalAssetId;
            if (originalAssetId is not null)
            {
                var _ = _resolveAsset(originalAssetId.Value);
            }
        }

        protected override void ValidateAdmission()
        {
            base.ValidateAdmission();
            // Null when the map image has no image assigned.
            _originalAssetId = _resolveMapImage().Image?.Id;
        }

        protected override bool HasWork()
        {
            // Both null means there is nothing to set or clear; exactly one null means the image
            // is being assigned or cleared; otherwise there is work only when the ids differ, so
            // setting asset A over A does nothing.
            if (_originalAssetId is null && _newAssetId is null) return false;
            if (_originalAssetId is null || _newAssetId is null) return true;
            return _originalAssetId.Value != _newAssetId.Value;
        }

        protected override void PrepareUndo()
        {
            base.PrepareUndo();
            _ = _resolveMapImage();
            var originalAssetId = _originalAssetId;
            if (originalAssetId is not null)
            {
                var _ = _resolveAsset(originalAssetId.Value);
            }
        }

        protected override void DoExecute()
        {
            var image = _resolveMapImage();
            image.Image = Resolve(_newAssetId);
        }

        protected override void DoUndo()
        {
            var image = _resolveMapImage();
            image.Image = Resolve(_originalAssetId);
        }

        protected override Command CreateShadowCommand()
        {
            var clone = _resolveMapImage().CloneShallow();
            return new MapImageSetImageCommand(() => clone, _resolveAsset, _mapImageId, _newAssetId);
        }

        private ImageAsset? Resolve(AssetId? assetId)
        {
            // A null id yields null, which clears the image.
            if (assetId is not { } id) return null;
            return _resolveAsset(id);
        }
    }
}
