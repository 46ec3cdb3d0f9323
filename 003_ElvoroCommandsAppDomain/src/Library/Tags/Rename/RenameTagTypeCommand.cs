/*
 * Renames a tag type by handing the generic named-identity rename base the delegates it needs: how
 * to find the type, read its name, rename it through the registry, clone the registry, and which
 * set holds the types.
 */
using System;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Contracts.Commands.Attributes;

namespace Elvoro.Commands.AppDomain.Library.Tags.Rename;

[HistoryUndoable(nameof(DescribeChanges))]
public class RenameTagTypeCommand : RenameNamedIdentityCommand<TagRegistry, TagType>
{
    public RenameTagTypeCommand(Func<TagRegistry> resolveRegistry, TagTypeId typeId, string newName)
        : base(
            resolveRegistry,
            typeId.Value,
            newName,
            (registry, typeId) => registry.Types.Get(typeId),
            type => type.Name,
            (registry, type, name) => registry.RenameTagType(type, name),
            registry => registry.CloneDeep(),
            StringComparison.OrdinalIgnoreCase,
            registry => registry.Types)
    {
    }

    /// <summary>
    /// Captures the given registry and keeps only the type's id, so later steps find the type again
    /// by id.
    /// </summary>
    public RenameTagTypeCommand(TagRegistry registry, TagType type, string newName)
        : this(() => registry, type.Id, newName)
    {
    }

    public override string DisplayLabel => "Rename tag type";
}
