/*
 * Adds a trait filter preset built from a fixed id, name, criteria list and connectedness flag to
 * the library's preset registry. Undo removes the preset with that id. A name that is empty or
 * only whitespace, or an empty criteria list, means no work. A shadow copy performs the same add
 * against a shallow clone of the library manager.
 */
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Graph;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.VisualCore.Library.Graph;

namespace Elvoro.Commands.AppDomain.Library.Graph;

/// <summary>
/// Adds or updates a saved graph trait filter preset when the criteria are non-empty.
/// </summary>
public sealed class SaveTraitFilterPresetCommand : Command
{
    private readonly Func<LibraryManager> _resolveLibrary;
    private readonly Guid _presetId;
    private readonly string _name;
    /// <summary>
    /// Kept by reference exactly as passed in and handed to the new preset unchanged.
    /// </summary>
    private readonly IReadOnlyList<TraitFilterCriterion> _criteria;
    private readonly bool _sortByConnectedness;

    public SaveTraitFilterPresetCommand(
        Func<LibraryManager> resolveLibrary,
        Guid presetId,
        string name,
        IReadOnlyList<TraitFilterCriterion> criteria,
        bool sortByConnectedness)
    {
        _resolveLibrary = resolveLibrary;
        _presetId = presetId;
        _name = name;
        _criteria = criteria;
        _sortByConnectedness = sortByConnectedness;
    }

    public override ChangeSet DescribeChanges() =>
        ChangeSet.Create(EntityKinds.Trait, ChangeAspects.Metadata);

    /// <summary>
    /// Both conditions must hold: for example, a name of "  " with two criteria gives false, and so
    /// does a name of "Heroes" with zero criteria.
    /// </summary>
    protected override bool HasWork() =>
        _criteria.Count > 0 && !string.IsNullOrWhiteSpace(_name);

    protected override void DoExecute() =>
        _resolveLibrary().TraitFilterPresets.Add(
            new TraitFilterPreset(_presetId, _name, _criteria, _sortByConnectedness));

    /// <summary>
    /// Removes by the same id used in execute; the reported index is discarded.
    /// </summary>
    protected override void DoUndo() =>
        _resolveLibrary().TraitFilterPresets.RemoveAt(_presetId, out _);

    protected override Command CreateShadowCommand()
    {
        // The lambda captures this one clone, so the shadow's resolves all return it.
        var managerClone = _resolveLibrary().CloneShallow();
        return new SaveTraitFilterPresetCommand(
            () => managerClone,
            _presetId,
            _name,
            _criteria,
            _sortByConnectedness);
    }
}
