using Elvoro.Persistence.Sqlite;

namespace Elvoro.Persistence.Serializers;

/// <summary>
/// Shared discipline for wiring an exploration folder's child references over resolved targets.
/// </summary>
/// <remarks>
/// Every exploration folder variant (task, code, prompt) carries an ordered child collection whose members may
/// themselves be folders. Restore resolves each child reference to a live object, rejects self-cycles and
/// duplicate references, and fails closed on an unrecognized child kind or a missing resolvable target. That
/// wiring discipline is identical across variants; only the child reference shape, the resolved child type, and
/// the attach call differ. This helper owns the shared discipline so each serializer supplies only those
/// differences — removing what would otherwise be three near-identical copies that diverge only in type and name.
/// </remarks>
internal static class FolderChildWiring
{
    /// <summary>
    /// A resolution outcome for a single child reference: the resolved child (or null when it cannot be located)
    /// and whether its kind label names a recognized serializable kind.
    /// </summary>
    internal readonly record struct Resolution<TChild>(TChild? Child, string ChildKind, bool KindRecognized) where TChild : class;

    /// <summary>
    /// Produces a resolution for a recognized child kind whose object lookup may still return null.
    /// </summary>
    public static Resolution<TChild> Resolved<TChild>(TChild? child, string childKind) where TChild : class
        => new(child, childKind, KindRecognized: true);

    /// <summary>
    /// Produces a resolution for a child kind the variant's serializable set does not recognize.
    /// </summary>
    public static Resolution<TChild> UnknownKind<TChild>() where TChild : class
        => new(Child: null, ChildKind: string.Empty, KindRecognized: false);

    /// <summary>
    /// Wires a folder record's child references onto the reconstructed folder, in persisted order, through
    /// <see cref="WireChildren{TChild, TRef}"/>; the record decoder names the folder in every diagnostic.
    /// </summary>
    public static void Wire<TChild, TRef>(
        Elvoro.Core.Structures.Trees.ExploreFolder<TChild> folder,
        IEnumerable<TRef> childRefs,
        Func<TRef, string> kindLabelOf,
        Func<TRef, Guid> idOf,
        HashSet<Guid> addedChildIds,
        Func<TRef, Resolution<TChild>> resolve,
        Elvoro.Persistence.Registry.RecordDecoder decoder)
        where TChild : class, Elvoro.Core.Structures.Trees.IExplore
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(decoder);
        WireChildren(decoder.RecordId, decoder.RecordKind, childRefs, idOf, kindLabelOf, resolve,
            child => folder.Items.Add(child), addedChildIds);
    }

    /// <summary>
    /// Wires a folder's child references in persisted order, applying the shared fail-closed discipline: a
    /// folder is never its own child, a duplicate child reference is rejected (a child aggregate has a single
    /// parent), an unrecognized child kind fails closed, and a recognized kind whose target cannot be located
    /// fails closed. Each successfully wired child is handed to <paramref name="add"/> in declared order.
    /// </summary>
    /// <param name="folderId">The identity of the folder whose children are being wired, for diagnostics.</param>
    /// <param name="folderKind">The folder's kind label, for diagnostics.</param>
    /// <param name="childRefs">The child references in persisted authored order.</param>
    /// <param name="idOf">Extracts a child reference's identity.</param>
    /// <param name="kindLabelOf">Extracts a child reference's raw kind label, for diagnostics.</param>
    /// <param name="resolve">Resolves a child reference to its object and recognized-kind determination.</param>
    /// <param name="add">Attaches a resolved child to the folder's collection, in order.</param>
    public static void WireChildren<TChild, TRef>(
        Guid folderId,
        string folderKind,
        IEnumerable<TRef> childRefs,
        Func<TRef, Guid> idOf,
        Func<TRef, string> kindLabelOf,
        Func<TRef, Resolution<TChild>> resolve,
        Action<TChild> add,
        HashSet<Guid> addedChildIds)
        where TChild : class
    {
        // addedChildIds is supplied by the caller, so one set can span several folders; a child
        // listed under two folders is then rejected as a second parent.
        foreach (TRef childRef in childRefs)
        {
            // Both structural checks run on the identity alone, before resolve, so a cyclic or
            // duplicated reference fails even when its target cannot be resolved.
            var childId = idOf(childRef);

            // A folder lists one subfolder at most once (same recursive type), so a self-reference is a cycle.
            if (childId == folderId)
                throw new SqliteStoreValidationException($"{folderKind} {folderId} lists itself as a child, forming a cycle.");

            // A child aggregate has exactly one parent, so a duplicate child reference is invalid. Reject it
            // before attaching so no folder ends up aliasing the same child and so delete cascades stay bounded
            // (a cyclic fixture could otherwise attach one child to a folder repeatedly).
            if (!addedChildIds.Add(childId))
                throw new SqliteStoreValidationException($"{folderKind} {folderId} references child {childId} more than once.");

            // Kind recognition is checked before null, so an unrecognized kind is reported by its
            // raw label rather than as a missing target.
            var resolution = resolve(childRef);

            // Fail closed: a child kind this variant's serializable set does not recognize is a containment
            // cycle or foreign-child breach, never a location to silently drop.
            if (!resolution.KindRecognized)
                throw new SqliteStoreValidationException($"{folderKind} {folderId} references a child with unrecognized kind '{kindLabelOf(childRef)}'.");

            // Fail closed: a recognized child whose target cannot be located is a break, never a silent omission.
            if (resolution.Child is null)
                throw new SqliteStoreValidationException($"{folderKind} {folderId} references missing {resolution.ChildKind} {childId}.");

            // Children are attached one by one as they pass; a later failure throws after earlier
            // children were already added.
            add(resolution.Child);
        }
    }
}
