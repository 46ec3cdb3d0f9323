/*
 * Adds one library definition as a group of three sub-commands, added in this order: a custody
 * step over the new definition and the recycle bin, a registry add built by the supplied factory,
 * and a placement into the target definition folder at an optional index. The library manager and
 * recycle bin are reached only through resolvers. That lets a shadow copy run the same steps over
 * shallow clones of both. Validation rejects the add when the target folder can't be found.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Commands.AppDomain.Recycle.Library;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Commands.AppDomain.Library.Definitions;

public class AddLibraryDefinitionCommand<TEntity>
    : GroupCommand
    where TEntity : class, IRecyclable, ILibraryDefinitionExplore
{
    private readonly int? _addIndex;
    /// <summary>
    /// The factory receives the manager resolver rather than a manager, so in a shadow copy the
    /// registry add resolves the cloned manager too.
    /// </summary>
    private readonly Func<Func<LibraryManager>, Command> _createRegistryAdd;
    private readonly string _entityKind;
    /// <summary>
    /// Takes the definition's id; it is only invoked through the deferred lambda handed to the
    /// custody step.
    /// </summary>
    private readonly Func<Guid, bool> _hasRestorableReferences;
    private readonly Action<RecycleCustodyReceipt>? _onDivertedToRecycleBin;
    private readonly Func<LibraryManager> _resolveManager;
    private readonly Func<RecycleBin> _resolveRecycle;
    private readonly LibraryDefinitionFolderId _targetFolderId;
    /// <summary>
    /// Assigned only in PopulateCommands, so MovedToRecycleBin reports false until the group has
    /// been populated.
    /// </summary>
    private CreationUndoCustodyCommand<TEntity>? _custody;

    [CreationOwned]
    private readonly TEntity _definition;

    public AddLibraryDefinitionCommand(
        Func<LibraryManager> resolveManager,
        Func<RecycleBin> resolveRecycle,
        LibraryDefinitionFolderId targetFolderId,
        [CreationOwned] TEntity definition,
        Func<Func<LibraryManager>, Command> createRegistryAdd,
        Func<Guid, bool> hasRestorableReferences,
        string entityKind,
        int? addIndex,
        Action<RecycleCustodyReceipt>? onDivertedToRecycleBin)
    {
        _resolveManager = resolveManager
            ?? throw new ArgumentNullException(nameof(resolveManager));
        _resolveRecycle = resolveRecycle
            ?? throw new ArgumentNullException(nameof(resolveRecycle));
        _targetFolderId = targetFolderId;
        _definition = definition
            ?? throw new ArgumentNullException(nameof(definition));
        _createRegistryAdd = createRegistryAdd
            ?? throw new ArgumentNullException(nameof(createRegistryAdd));
        _hasRestorableReferences = hasRestorableReferences
            ?? throw new ArgumentNullException(
                nameof(hasRestorableReferences));
        // Unlike the resolvers, definition, factory and reference check, these three values are
        // not null-checked; the diversion callback may be absent.
        _entityKind = entityKind;
        _addIndex = addIndex;
        _onDivertedToRecycleBin = onDivertedToRecycleBin;
    }

    /// <summary>
    /// Set during execute when custody recycled the entity instead of
    /// permanently forgetting it.
    /// </summary>
    public bool MovedToRecycleBin => _custody?.MovedToRecycleBin ?? false;

    /// <inheritdoc/>
    protected override void PrepareUndo()
    {
        base.PrepareUndo();
    }

    /// <inheritdoc/>
    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // The recycle bin is resolved only so that any exception its resolver throws is raised
        // during validation; the result is discarded.
        _ = _resolveRecycle();
        if (_resolveManager().FindDefinitionFolder(_targetFolderId) is null)
        {
            throw new HighLevelValidateException(
                "The definition folder no longer exists.");
        }
    }

    /// <inheritdoc/>
    protected override Command CreateShadowCommand()
    {
        // Each clone is taken once and captured by the lambdas below, so every resolve inside the
        // shadow returns the same clone. The definition, factory, reference check and callback are
        // passed on as the same references.
        var managerClone = _resolveManager().CloneShallow();
        var recycleClone = _resolveRecycle().CloneShallow();
        return new AddLibraryDefinitionCommand<TEntity>(
            () => managerClone,
            () => recycleClone,
            _targetFolderId,
            _definition,
            _createRegistryAdd,
            _hasRestorableReferences,
            _entityKind,
            _addIndex,
            _onDivertedToRecycleBin);
    }

    /// <inheritdoc/>
    protected override void PopulateCommands()
    {
        // Custody is added before the registry add and the placement, and its reference is kept so
        // MovedToRecycleBin can read its outcome.
        _custody = new CreationUndoCustodyCommand<TEntity>(
            _resolveRecycle,
            _definition,
            () => _hasRestorableReferences(((IUnique)_definition).Id),
            buildCustodyRows: null,
            entityKind: _entityKind,
            onDivertedToRecycleBin: _onDivertedToRecycleBin);
        AddCommand(_custody);

        AddCommand(_createRegistryAdd(_resolveManager));

        AddCommand(new PlaceLibraryDefinitionCommand(
            _resolveManager,
            _targetFolderId,
            _definition,
            _addIndex));
    }
}
