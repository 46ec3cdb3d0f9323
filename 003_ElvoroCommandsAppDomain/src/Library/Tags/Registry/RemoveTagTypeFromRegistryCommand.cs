using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Library.Tags.Registry
{
    /// <summary>
    /// Compound command: strips each allowed-type whitelist entry that references the type, then
    /// removes the tag type from the registry. With <paramref name="preserveDependentTags"/> true,
    /// the type is only removed from the type list instead of being unregistered.
    /// </summary>
    internal sealed class RemoveTagTypeFromRegistryCommand : GroupCommand
    {
        private readonly Func<TagRegistry> resolveRegistry;
        private readonly TagTypeId typeId;
        private readonly bool preserveDependentTags;

        public RemoveTagTypeFromRegistryCommand(Func<TagRegistry> resolveRegistry, TagTypeId typeId, bool preserveDependentTags = false)
        {
            this.resolveRegistry = resolveRegistry;
            this.typeId = typeId;
            this.preserveDependentTags = preserveDependentTags;
        }

        // Convenience for the outer context, which holds the live type.
        public RemoveTagTypeFromRegistryCommand(TagRegistry registry, TagType type)
            : this(() => registry, type.Id) { }

        protected override Command CreateShadowCommand()
        {
            // The shadow runs against a shallow clone of the registry, so its children resolve the
            // clone and never the live registry.
            var cloned = resolveRegistry().CloneShallow();
            return new RemoveTagTypeFromRegistryCommand(() => cloned, typeId, preserveDependentTags);
        }

        protected override void ValidateResolution()
        {
            base.ValidateResolution();
            // Called only for its side effect: an unregistered type id throws here, before any
            // child command is built.
            resolveRegistry().Types.Get(typeId.Value); // not registered -> exception
        }

        protected override void PopulateCommands()
        {
            var registry = resolveRegistry();
            var type = registry.Types.Get(typeId.Value);

            // Strip allowed-type entries first, so that by the time the type itself is
            // removed no whitelist references it.
            foreach (var (key, types) in registry.AllowedTypes)
            {
                if (types.Contains(type))
                {
                    // Each child gets the resolver rather than the registry, so it resolves
                    // whichever registry is current when it runs.
                    AddCommand(new RemoveTypeFromTraitWhitelistCommand(resolveRegistry, key.Id, type.Id));
                }
            }

            // Added last: undo runs children in reverse, so the type is back in the registry
            // before any whitelist entry is restored.
            AddCommand(new RemoveTagTypeCoreCommand(resolveRegistry, typeId, preserveDependentTags));
        }

        // Removes the type itself; undo re-adds it at its former index.
        private sealed class RemoveTagTypeCoreCommand : Command
        {
            private readonly Func<TagRegistry> resolveRegistry;
            private readonly TagTypeId resolveTypeId;
            private readonly bool preserveDependentTags;

            [CreationOwned]
            private TagType _type;
            // Index the type is re-inserted at on undo.
            private int _readdIndex;

            public RemoveTagTypeCoreCommand(Func<TagRegistry> resolveRegistry, TagTypeId resolveTypeId, bool preserveDependentTags)
            {
                this.resolveRegistry = resolveRegistry;
                this.resolveTypeId = resolveTypeId;
                this.preserveDependentTags = preserveDependentTags;
            }

            protected override bool HasWork() => true;

            protected override Command CreateShadowCommand()
            {
                var cloned = resolveRegistry().CloneShallow();
                return new RemoveTagTypeCoreCommand(() => cloned, resolveTypeId, preserveDependentTags);
            }

            protected override void ValidateResolution()
            {
                base.ValidateResolution();
                // Captured at resolution so execute and undo act on the same instance even after
                // the id stops resolving.
                _type = resolveRegistry().Types.Get(resolveTypeId.Value);
            }

            protected override void ValidateAdmission()
            {
                base.ValidateAdmission();
                // Read before execute removes the type; undo needs the position the type held
                // while it was still listed.
                _readdIndex = resolveRegistry().Types.IndexOf(resolveTypeId.Value);
            }

            protected override void DoExecute()
            {
                var registry = resolveRegistry();
                if (preserveDependentTags)
                {
                    registry.Types.Remove(_type);
                }
                else
                {
                    registry.UnregisterTagType(_type);
                }
            }

            protected override void PrepareUndo()
            {
                base.PrepareUndo();
                // Undo fails here rather than adding a duplicate name if another type took the
                // name meanwhile.
                resolveRegistry().Types.ThrowIfNameConflictsOnUndo(_type);
            }

            protected override void DoUndo()
            {
                var registry = resolveRegistry();
                // The type is appended first and then shifted into place, so a type that sat at
                // index 2 lands back at index 2.
                registry.Types.Add(_type, false);
                registry.Types.Shift(_type, _type, _readdIndex);
            }
        }
    }
}
