using System;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.Glyph;

/// <summary>
/// Replaces a <see cref="Elvoro.AppDomain.Library.Tags.TagType"/>'s icon weight — the parallel of
/// <see cref="SetTagTypeGlyphCommand"/> for the weight. Undo restores the captured original weight directly.
///
/// Resolves the type afresh from the registry at every stage rather than holding the registry-embedded instance,
/// so the shadow command works against its own registry clone.
/// </summary>
public class SetTagTypeIconWeightCommand : Command
{
    private readonly Func<TagRegistry> _resolveRegistry;
    private readonly TagTypeId _typeId;
    private readonly string _newWeight;

    /// <summary>
    /// Set at admission; undo relies on it having been captured.
    /// </summary>
    private string _originalWeight;

    public SetTagTypeIconWeightCommand(
        Func<TagRegistry> resolveRegistry,
        TagTypeId typeId,
        string newWeight)
    {
        _resolveRegistry = resolveRegistry;
        _typeId = typeId;
        _newWeight = newWeight;
    }

    public SetTagTypeIconWeightCommand(
        TagRegistry registry,
        Elvoro.AppDomain.Library.Tags.TagType type,
        string newWeight)
        : this(() => registry, type.Id, newWeight)
    {
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // Called only for its exception on an unknown type id.
        _resolveRegistry().Types.Get(_typeId.Value);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        _originalWeight = _resolveRegistry().Types.Get(_typeId.Value).IconWeight;
    }

    protected override bool HasWork()
    {
        // Blank input becomes null and is trimmed before comparing, so "  bold " against "bold"
        // counts as no work.
        var normalized = string.IsNullOrWhiteSpace(_newWeight) ? null : _newWeight.Trim();
        return !string.Equals(_originalWeight, normalized, StringComparison.Ordinal);
    }

    protected override void DoExecute()
        => _resolveRegistry().Types.Get(_typeId.Value).SetIconWeight(_newWeight);

    protected override void DoUndo()
        => _resolveRegistry().Types.Get(_typeId.Value).SetIconWeight(_originalWeight);

    protected override Command CreateShadowCommand()
    {
        // Deep clone: the shadow works on a throwaway copy of the registry.
        var shadowRegistry = _resolveRegistry().CloneDeep();
        // The shadow is bound to a deep-cloned registry so it cannot change the live one.
        return new SetTagTypeIconWeightCommand(() => shadowRegistry, _typeId, _newWeight);
    }
}
