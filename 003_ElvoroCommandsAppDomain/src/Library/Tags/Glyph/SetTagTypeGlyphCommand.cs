using System;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.Glyph;

/// <summary>
/// Sets (or clears, with a blank value) a <see cref="Elvoro.AppDomain.Library.Tags.TagType"/>'s icon glyph —
/// the parallel of <see cref="SetTagGlyphCommand"/> for the value category.
///
/// Undo restores the captured original glyph and icon asset.
///
/// Resolves the type afresh from the registry at every stage rather than holding the registry-embedded instance,
/// so the shadow command works against its own registry clone.
/// </summary>
public class SetTagTypeGlyphCommand : Command
{
    private readonly Func<TagRegistry> _resolveRegistry;
    private readonly TagTypeId _typeId;
    private readonly string _newGlyph;

    /// <summary>
    /// Captured at admission, so these hold nothing until ValidateAdmission has run.
    /// </summary>
    private string _originalGlyph;
    [CreationOwned]
    private ImageAsset _originalAsset;

    public SetTagTypeGlyphCommand(
        Func<TagRegistry> resolveRegistry,
        TagTypeId typeId,
        string newGlyph)
    {
        _resolveRegistry = resolveRegistry;
        _typeId = typeId;
        _newGlyph = newGlyph;
    }

    public SetTagTypeGlyphCommand(
        TagRegistry registry,
        Elvoro.AppDomain.Library.Tags.TagType type,
        string newGlyph)
        : this(() => registry, type.Id, newGlyph)
    {
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // Called only for its failure when the type id is not in the registry; the result is
        // discarded.
        _resolveRegistry().Types.Get(_typeId.Value);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        var type = _resolveRegistry().Types.Get(_typeId.Value);
        // The asset is captured along with the glyph, because setting a glyph may change the asset
        // and undo has to put both back.
        _originalGlyph = type.IconGlyph;
        _originalAsset = type.IconAsset;
    }

    protected override bool HasWork()
    {
        var normalized = string.IsNullOrWhiteSpace(_newGlyph) ? null : _newGlyph.Trim();
        // There is still work when the glyph is unchanged but an asset is present, since setting
        // the glyph then still has an asset to deal with.
        return !string.Equals(_originalGlyph, normalized, StringComparison.Ordinal) || _originalAsset is not null;
    }

    protected override void DoExecute()
        => _resolveRegistry().Types.Get(_typeId.Value).SetIconGlyph(_newGlyph);

    protected override void DoUndo()
    {
        var type = _resolveRegistry().Types.Get(_typeId.Value);
        // Undo assigns the fields directly instead of calling SetIconGlyph, so both original
        // values come back exactly.
        type.IconGlyph = _originalGlyph;
        type.IconAsset = _originalAsset;
    }

    protected override Command CreateShadowCommand()
    {
        // Deep clone: the shadow works on a throwaway copy of the registry.
        var shadowRegistry = _resolveRegistry().CloneDeep();
        // The shadow gets a resolver bound to the cloned registry, so running it never touches the
        // live one.
        return new SetTagTypeGlyphCommand(() => shadowRegistry, _typeId, _newGlyph);
    }
}
