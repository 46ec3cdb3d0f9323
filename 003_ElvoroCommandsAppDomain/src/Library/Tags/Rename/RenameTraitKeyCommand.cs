/*
 * Renames a trait key by giving the generic named-identity rename base delegates that find the
 * key, read its name, rename it through the registry, and deep-clone the registry. The key is
 * looked up in the registry's TraitKeys set.
 */
using System;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Contracts.Commands.Attributes;

namespace Elvoro.Commands.AppDomain.Library.Tags.Rename;

[HistoryUndoable(nameof(DescribeChanges))]
public class RenameTraitKeyCommand : RenameNamedIdentityCommand<TagRegistry, TraitKey>
{
    public RenameTraitKeyCommand(Func<TagRegistry> resolveRegistry, TraitKeyId traitKeyId, string newName)
        : base(
            resolveRegistry,
            traitKeyId.Value,
            newName,
            (registry, typeId) => registry.TraitKeys.Get(typeId),
            traitKey => traitKey.Name,
            (registry, traitKey, name) => registry.RenameTraitKey(traitKey, name),
            registry => registry.CloneDeep(),
            StringComparison.OrdinalIgnoreCase,
            registry => registry.TraitKeys)
    {
    }

    /// <summary>
    /// Captures the given registry and keeps only the key's id, so each later step looks the key up
    /// again.
    /// </summary>
    public RenameTraitKeyCommand(TagRegistry registry, TraitKey key, string newName)
        : this(() => registry, key.Id, newName)
    {
    }
}
