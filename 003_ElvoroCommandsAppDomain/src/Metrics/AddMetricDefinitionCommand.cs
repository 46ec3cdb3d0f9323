/*
 * Adds a metric key to a library definition folder by reusing the generic library-definition add.
 * It plugs in a metric-specific inner add, the recycle receipt kind and a reference predicate. The
 * inner command is built from a library resolver and targets that library's metric registry. The
 * caller's predicate is adapted from metric-key ids to raw GUIDs.
 */
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Library.Definitions;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Metrics;

/// <summary>
/// User-initiated add of a metric definition to a library folder, with optional co-restore from the recycle bin.
/// </summary>
public sealed class AddMetricDefinitionCommand : AddLibraryDefinitionCommand<MetricKey>
{
    private const string MetricReceiptKind = "metric";

    public AddMetricDefinitionCommand(
        Func<LibraryManager> resolveManager,
        Func<RecycleBin> resolveRecycle,
        LibraryDefinitionFolderId targetFolderId,
        [CreationOwned] MetricKey key,
        Func<MetricKeyId, bool> hasRestorableReferences,
        int? addIndex = null,
        Action<RecycleCustodyReceipt>? onDivertedToRecycleBin = null)
        : base(
            resolveManager,
            resolveRecycle,
            targetFolderId,
            key,
            resolveLibrary => new AddMetricCommand(() => resolveLibrary().MetricRegistry, key),
            RequirePredicate(hasRestorableReferences),
            MetricReceiptKind,
            addIndex,
            onDivertedToRecycleBin)
    {
    }

    public AddMetricDefinitionCommand(
        LibraryManager manager,
        RecycleBin recycle,
        LibraryDefinitionFolderId targetFolderId,
        [CreationOwned] MetricKey key,
        Func<MetricKeyId, bool> hasRestorableReferences,
        int? addIndex = null,
        Action<RecycleCustodyReceipt>? onDivertedToRecycleBin = null)
        : this(() => manager, () => recycle, targetFolderId, key, hasRestorableReferences, addIndex, onDivertedToRecycleBin)
    {
    }

    /// <inheritdoc />
    public override string DisplayLabel => "Add metric";

    /// <summary>
    /// Checks for null at construction, so a missing predicate fails immediately rather than when
    /// the wrapping lambda is first called. The returned function wraps each GUID in a MetricKeyId
    /// before asking the caller's predicate.
    /// </summary>
    private static Func<Guid, bool> RequirePredicate(Func<MetricKeyId, bool> hasRestorableReferences)
    {
        if (hasRestorableReferences is null)
        {
            throw new ArgumentNullException(nameof(hasRestorableReferences));
        }

        return id => hasRestorableReferences(new MetricKeyId(id));
    }
}
