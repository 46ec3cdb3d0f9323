using System;
using System.Linq;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.Glyph;

/// <summary>
/// Sets (or clears, with <c>null</c>) a <see cref="Elvoro.AppDomain.Library.Tags.TagType"/>'s uploadable
/// <see cref="ImageAsset"/> icon.
///
/// The new icon is passed as an <see cref="AssetId"/> and resolved back to the live <see cref="ImageAsset"/>
/// at each stage via the injected image resolver, so execute, undo and redo each see the asset as it is at
/// that moment. Undo restores the captured original glyph and icon asset.
///
/// Resolves the type afresh via the type resolver at every stage rather than holding the instance directly.
/// </summary>
public class SetTagTypeIconAssetCommand : Command
{
    /// <summary>
    /// The type is looked up through the resolver at each stage; nothing here keeps the instance.
    /// </summary>
    private readonly Func<TagTypeId, Elvoro.AppDomain.Library.Tags.TagType> _resolveType;
    private readonly TagTypeId _typeId;
    private readonly AssetId? _newAssetId;
    private readonly Func<AssetId, ImageAsset> _resolveImage;

    private string _originalGlyph;
    [CreationOwned]
    private ImageAsset _originalAsset;

    public SetTagTypeIconAssetCommand(
        Func<TagTypeId, Elvoro.AppDomain.Library.Tags.TagType> resolveType,
        TagTypeId typeId,
        AssetId? newAssetId,
        Func<AssetId, ImageAsset> resolveImage)
    {
        _resolveType = resolveType;
        _typeId = typeId;
        _newAssetId = newAssetId;
        _resolveImage = resolveImage;
    }

    /// <summary>
    /// Builds an instance against a type resolver the caller supplies, e.g. one returning the exact
    /// <see cref="Elvoro.AppDomain.Library.Tags.TagType"/> instance it has already resolved.
    /// </summary>
    public static SetTagTypeIconAssetCommand ForResolvedType(
        Func<TagTypeId, Elvoro.AppDomain.Library.Tags.TagType> resolveType,
        TagTypeId typeId,
        AssetId? newAssetId,
        Func<AssetId, ImageAsset> resolveImage)
        => new(resolveType, typeId, newAssetId, resolveImage);

    /// <summary>
    /// Uses FirstOrDefault, so an unknown id gives null and Type then raises the validation error.
    /// </summary>
    public SetTagTypeIconAssetCommand(
        Func<TagRegistry> resolveRegistry,
        TagTypeId typeId,
        AssetId? newAssetId,
        Func<AssetId, ImageAsset> resolveImage)
        : this(typeId2 => resolveRegistry().Types.Items.FirstOrDefault(t => t.Id == typeId2),
            typeId, newAssetId, resolveImage)
    {
    }

    public SetTagTypeIconAssetCommand(
        TagRegistry registry,
        Elvoro.AppDomain.Library.Tags.TagType type,
        AssetId? newAssetId,
        Func<AssetId, ImageAsset> resolveImage)
        : this(() => registry, type.Id, newAssetId, resolveImage)
    {
    }

    private Elvoro.AppDomain.Library.Tags.TagType Type =>
        _resolveType(_typeId) ?? throw new HighLevelValidateException("The tag type no longer exists.");

    private ImageAsset NewAsset
    {
        get
        {
            // A null asset id means "clear the icon", and that is distinct from an id whose asset
            // cannot be found, which throws.
            if (_newAssetId is not { } assetId)
            {
                return null;
            }
            return _resolveImage(assetId) ?? throw new HighLevelValidateException("The icon asset no longer exists.");
        }
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // Both are read only so that a missing type or asset fails validation before anything
        // runs.
        _ = Type;
        _ = NewAsset;
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        var type = Type;
        _originalGlyph = type.IconGlyph;
        _originalAsset = type.IconAsset;
    }

    /// <summary>
    /// Compares asset ids only, so passing the same asset id again counts as no work even if the
    /// glyph differs.
    /// </summary>
    protected override bool HasWork() => _originalAsset?.Id != _newAssetId;

    /// <summary>
    /// NewAsset is resolved again here, so an asset removed since validation throws at execute
    /// time.
    /// </summary>
    protected override void DoExecute() => Type.SetIconAsset(NewAsset);

    protected override void DoUndo()
    {
        var type = Type;
        // The glyph is restored as well as the asset, because SetIconAsset may alter the glyph.
        type.IconGlyph = _originalGlyph;
        type.IconAsset = _originalAsset;
    }

    protected override Command CreateShadowCommand()
    {
        // Shallow clone of the live type: only this one type matters to the shadow's resolution.
        var shadow = Type.CloneShallow();
        // The shadow's resolver knows only the cloned type and returns null for any other id.
        return new SetTagTypeIconAssetCommand(
            id => id == shadow.Id ? shadow : null,
            _typeId, _newAssetId, _resolveImage);
    }
}
