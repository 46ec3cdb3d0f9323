/*
 * Brings a recycled Metric, Marker or Outcome definition back to its registry, then places it into
 * a destination folder of the same kind. Validation first checks that the destination exists and
 * that the bin holds an item of that kind with the id. Admission then checks that the folder's
 * kind matches. PopulateCommands adds the kind-specific unrecycle step first and the placement
 * second, so the placement can find the definition in its registry.
 */
using System;
using System.Linq;

using Elvoro.AppDomain.Project;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.Outcomes;
using Elvoro.Commands.AppDomain.Recycle.Library;

namespace Elvoro.Commands.AppDomain.Library.Definitions;

/// <summary>Non-atomic verb: return a recycled definition, then place it at a typed destination.</summary>
public sealed class RestoreLibraryDefinitionCommand : GroupCommand {
        Func<LibraryManager> _resolveManager;
        Func<RecycleBin> _resolveRecycle;
        LibraryDefinitionFolderId _targetFolderId;
        LibraryDefinitionKind _kind;
        Guid _definitionId;
        int? _addIndex;

public RestoreLibraryDefinitionCommand(Func<LibraryManager> resolveManager, Func<RecycleBin> resolveRecycle, LibraryDefinitionFolderId targetFolderId, LibraryDefinitionKind kind,
    Guid definitionId, int? addIndex = null) {
        _resolveManager = resolveManager;
        _resolveRecycle = resolveRecycle;
        _targetFolderId = targetFolderId;
        _kind = kind;
        _definitionId = definitionId;
        _addIndex = addIndex;
	}

	public RestoreLibraryDefinitionCommand(LibraryManager manager, RecycleBin recycle, LibraryDefinitionFolderId targetFolderId, LibraryDefinitionKind kind, Guid definitionId, int? addIndex = null)
		: this(() => manager, () => recycle, targetFolderId, kind, definitionId, addIndex) { }

	protected override void ValidateResolution()	{
		base.ValidateResolution();
        // Resolution checks only that the destination exists; the kind match is left to admission.
        if(_resolveManager().FindDefinitionFolder(_targetFolderId) is null)
			throw new HighLevelValidateException("The definition destination no longer exists.");
		if (!HasRecycledDefinition())
			throw new HighLevelValidateException("The recycled definition no longer exists.");
	}

    protected override void ValidateAdmission() {
        base.ValidateAdmission();
        var folder = _resolveManager().FindDefinitionFolder(_targetFolderId)
            ?? throw new HighLevelValidateException("The definition destination no longer exists.");
        if (folder.Kind != _kind)
            throw new HighLevelValidateException("A definition must be restored inside its own Library section.");
    }

	/// <summary>
	/// The shadow works on shallow clones of both the manager and the bin.
	/// </summary>
	protected override Command CreateShadowCommand()	{
		var managerClone = _resolveManager().CloneShallow();
		var recycleClone = _resolveRecycle().CloneShallow();
		return new RestoreLibraryDefinitionCommand(() => managerClone, () => recycleClone, _targetFolderId, _kind, _definitionId, _addIndex);
	}

	protected override void PopulateCommands()	{
		var manager = _resolveManager();
		switch (_kind)	{
			case LibraryDefinitionKind.Metric:
				// Each unrecycle step targets exactly one id with no drop index. Its registry
				// resolver closes over the manager resolved here, while the placement below keeps
				// the live resolver.
				AddCommand(new UnRecycleMetricKeyCommand(() => manager.MetricRegistry, _resolveRecycle, dropIndex: null, keyIds: [new MetricKeyId(_definitionId)]));
				break;
			case LibraryDefinitionKind.Marker:
				AddCommand(new UnRecycleMarkerCommand(() => manager.MarkerRegistry, _resolveRecycle, dropIndex: null, keyIds: [new MarkerId(_definitionId)]));
				break;
			case LibraryDefinitionKind.Outcome:
				AddCommand(new UnRecycleOutcomeCommand(() => manager.OutcomeRegistry, _resolveRecycle, dropIndex: null, keyIds: [new OutcomeId(_definitionId)]));
				break;
			// Any other kind also fails HasRecycledDefinition, so ValidateResolution already
			// rejects it.
			default:
				throw new HighLevelValidateException("Unsupported Library definition family.");
		}
		// The placement gets no pending item, so it succeeds only if the unrecycle step has
		// returned the id to the registry.
		AddCommand(new PlaceLibraryDefinitionCommand(_resolveManager, _targetFolderId, _kind, _definitionId, _addIndex));
	}

/// <summary>
/// Filters the bin's items to the definition's concrete type before matching ids, so a folder or
/// receipt carrying the same Guid does not count.
/// </summary>
private bool HasRecycledDefinition() => _kind switch
    {
        LibraryDefinitionKind.Metric => _resolveRecycle().Items.Items.OfType<MetricKey>().Any(item => item.Id.Value == _definitionId),
        LibraryDefinitionKind.Marker => _resolveRecycle().Items.Items.OfType<Marker>().Any(item => item.Id.Value == _definitionId),
        LibraryDefinitionKind.Outcome => _resolveRecycle().Items.Items.OfType<Outcome>().Any(item => item.Id.Value == _definitionId),
        _ => false,
    };
}
