/*
 * Clears a tag type's icon as an undoable command, where the icon is held as three properties:
 * glyph, asset and weight. The type is looked up again by id through the registry delegate at
 * every step, so each step acts on whatever registry that delegate returns at the time. Admission
 * saves all three icon properties; HasWork reads that snapshot and undo writes it back. The shadow
 * command works on a deep clone of the registry.
 */
using System;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Library.Tags.Glyph;

public class ClearTagTypeIconCommand : Command
{
    private readonly Func<TagRegistry> _resolveRegistry;
    private readonly TagTypeId _typeId;
    private string? _originalGlyph;
    private string? _originalWeight;
    [Core.CommandCore.CreationOwned] private ImageAsset? _originalAsset;

    public ClearTagTypeIconCommand(Func<TagRegistry> resolveRegistry, TagTypeId typeId)
    {
        _resolveRegistry = resolveRegistry;
        _typeId = typeId;
    }

    /// <summary>
    /// Convenience overload: it captures this registry instance and keeps only the type's id.
    /// </summary>
    public ClearTagTypeIconCommand(TagRegistry registry, TagType type)
        : this(() => registry, type.Id) { }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // The result is discarded; the call is made only so that the lookup runs for the stored
        // id.
        _resolveRegistry().Types.Get(_typeId.Value);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        var type = _resolveRegistry().Types.Get(_typeId.Value);
        _originalGlyph = type.IconGlyph;
        _originalAsset = type.IconAsset;
        _originalWeight = type.IconWeight;
    }

    /// <summary>
    /// False when all three properties were already null, which means the icon is already cleared.
    /// </summary>
    protected override bool HasWork()
        => _originalGlyph is not null || _originalAsset is not null || _originalWeight is not null;

    protected override void DoExecute() => _resolveRegistry().Types.Get(_typeId.Value).ClearIcon();

    protected override void DoUndo()
    {
        var type = _resolveRegistry().Types.Get(_typeId.Value);
        type.IconGlyph = _originalGlyph;
        type.IconAsset = _originalAsset;
        type.IconWeight = _originalWeight;
    }

    protected override Core.CommandCore.Command CreateShadowCommand()
    {
        // The shadow gets a deep copy of the registry, so its ClearIcon changes the clone and not
        // the live type.
        var clone = _resolveRegistry().CloneDeep();
        return new ClearTagTypeIconCommand(() => clone, _typeId);
    }
}
