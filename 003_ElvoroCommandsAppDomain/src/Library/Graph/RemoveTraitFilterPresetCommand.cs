/*
 * Removes a trait filter preset by id from the library's preset registry. It records the removed
 * preset and its index so undo can reinsert it at that position. A shadow copy runs the same
 * removal over a shallow library clone.
 */
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Graph;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Library.Graph;

/// <summary>
/// Removes a saved graph trait filter by id, restoring the same position on undo.
/// </summary>
public sealed class RemoveTraitFilterPresetCommand : Command
{
    private readonly Func<LibraryManager> _resolveLibrary;
    private readonly Guid _presetId;
    private TraitFilterPreset? _removed;
    private int _removedIndex;

    public RemoveTraitFilterPresetCommand(Func<LibraryManager> resolveLibrary, Guid presetId)
    {
        _resolveLibrary = resolveLibrary;
        _presetId = presetId;
        // Stays -1 until execute records the preset's real position.
        _removedIndex = -1;
    }

    public override ChangeSet DescribeChanges() =>
        ChangeSet.Create(EntityKinds.Trait, ChangeAspects.Metadata);

    /// <summary>
    /// When the id isn't in the registry there is no work, so execute never runs against a missing
    /// preset.
    /// </summary>
    protected override bool HasWork() =>
        _resolveLibrary().TraitFilterPresets.FindById(_presetId) is not null;

    protected override void DoExecute()
    {
        var registry = _resolveLibrary().TraitFilterPresets;
        _removed = registry.FindById(_presetId);
        // RemoveAt reports the former index through the out parameter, and undo reuses it.
        registry.RemoveAt(_presetId, out _removedIndex);
    }

    protected override void DoUndo()
    {
        // Nothing was captured, so there is nothing to reinsert.
        if (_removed is null)
            return;

        _resolveLibrary().TraitFilterPresets.Insert(_removedIndex, _removed);
    }

    protected override Command CreateShadowCommand()
    {
        var managerClone = _resolveLibrary().CloneShallow();
        return new RemoveTraitFilterPresetCommand(() => managerClone, _presetId);
    }
}
