/*
 * Adds a marker as a library definition in a target folder by handing everything to the generic
 * library-definition add command. The base receives a factory that builds an AddMarkerCommand
 * against the MarkerRegistry of whichever library it resolves. It also gets a Guid-keyed reference
 * predicate, a receipt kind and an optional insertion index. A callback is passed too, which is
 * handed a recycle custody receipt, possibly null, when the add is diverted to the recycle bin.
 */
namespace Elvoro.Commands.AppDomain.Beats;

using System;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Library.Definitions;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

public sealed class AddMarkerDefinitionCommand
    : AddLibraryDefinitionCommand<Marker>
{
    /// <summary>
    /// Receipt kind handed to the base to tag custody receipts for markers.
    /// </summary>
    private const string MarkerReceiptKind = "marker";

    public AddMarkerDefinitionCommand(
        Func<LibraryManager> resolveManager,
        Func<RecycleBin> resolveRecycle,
        LibraryDefinitionFolderId targetFolderId,
        [CreationOwned] Marker marker,
        Func<MarkerId, bool> hasRestorableReferences,
        int? addIndex = null,
        Action<RecycleCustodyReceipt?>? onDivertedToRecycleBin = null)
        : base(
            resolveManager,
            resolveRecycle,
            targetFolderId,
            marker,
            resolveLibrary => new AddMarkerCommand(() => resolveLibrary().MarkerRegistry, marker),
            RequirePredicate(hasRestorableReferences),
            MarkerReceiptKind,
            addIndex,
            onDivertedToRecycleBin)
    {
    }

    /// <summary>
    /// Wraps fixed manager and recycle-bin instances in resolvers and defers to the resolver
    /// constructor.
    /// </summary>
    public AddMarkerDefinitionCommand(
        LibraryManager manager,
        RecycleBin recycle,
        LibraryDefinitionFolderId targetFolderId,
        [CreationOwned] Marker marker,
        Func<MarkerId, bool> hasRestorableReferences,
        int? addIndex = null,
        Action<RecycleCustodyReceipt?>? onDivertedToRecycleBin = null)
        : this(() => manager, () => recycle, targetFolderId, marker, hasRestorableReferences, addIndex, onDivertedToRecycleBin)
    {
    }

    public override string DisplayLabel => "Add marker";

    /// <summary>
    /// Throws during construction when the predicate is null, so a missing check fails early.
    /// Otherwise it adapts the typed predicate to the Guid form the base expects by wrapping each
    /// raw Guid in a new MarkerId.
    /// </summary>
    private static Func<Guid, bool> RequirePredicate(Func<MarkerId, bool> hasRestorableReferences) =>
        hasRestorableReferences is null
            ? throw new ArgumentNullException(nameof(hasRestorableReferences))
            : id => hasRestorableReferences(new MarkerId(id));
}
