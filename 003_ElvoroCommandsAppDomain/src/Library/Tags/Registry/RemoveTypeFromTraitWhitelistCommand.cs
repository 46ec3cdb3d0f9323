/*
 * Removes one tag type from one trait key's allowed-type whitelist as an undoable command. It
 * holds only ids and resolves the key and type from the current registry at every step. Validation
 * checks that both ids resolve, and admission records whether the key had no whitelist entry.
 * Execution delegates to the registry, and undo either drops the entry entirely or adds the type
 * back.
 */
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Library.Tags.Registry
{
    // The no-op case is HasWork.
    public class RemoveTypeFromTraitWhitelistCommand : Command
    {
        private readonly Func<TagRegistry> resolveRegistry;
        private readonly TraitKeyId keyId;
        private readonly TagTypeId typeId;

        // Undo restores absence, not an empty set: empty is a meaningful state
        // ("the key takes no types") and not what was there before the first removal.
        private bool _startedUnrestricted;

        public RemoveTypeFromTraitWhitelistCommand(
            Func<TagRegistry> resolveRegistry, TraitKeyId keyId, TagTypeId typeId)
        {
            this.resolveRegistry = resolveRegistry;
            this.keyId = keyId;
            this.typeId = typeId;
        }

        // Convenience for the outer context, which holds live objects rather than ids.
        public RemoveTypeFromTraitWhitelistCommand(TagRegistry registry, TraitKey key, TagType type)
            : this(() => registry, key.Id, type.Id) { }

        protected override bool HasWork()
        {
            var registry = resolveRegistry();
            // Reports work only when the registry says the type is currently allowed for the key;
            // otherwise the command is a no-op.
            return registry.IsAllowed(registry.TraitKeys.Get(keyId.Value), registry.Types.Get(typeId.Value));
        }

        protected override Command CreateShadowCommand()
        {
            // The shadow works on a shallow registry clone with the same ids.
            var clone = resolveRegistry().CloneShallow();
            return new RemoveTypeFromTraitWhitelistCommand(() => clone, keyId, typeId);
        }

        protected override void ValidateResolution()
        {
            base.ValidateResolution();
            var registry = resolveRegistry();
            registry.Types.Get(typeId.Value);
            registry.TraitKeys.Get(keyId.Value);
        }

        protected override void ValidateAdmission()
        {
            base.ValidateAdmission();
            var registry = resolveRegistry();
            var key = registry.TraitKeys.Get(keyId.Value);
            // Captured at admission, before DoExecute changes the whitelist.
            _startedUnrestricted = !registry.AllowedTypes.ContainsKey(key);
        }

        protected override void DoExecute()
        {
            var registry = resolveRegistry();
            registry.RemoveTypeFromTraitWhitelist(
                registry.TraitKeys.Get(keyId.Value),
                registry.Types.Get(typeId.Value));
        }

        protected override void DoUndo()
        {
            var registry = resolveRegistry();
            var key = registry.TraitKeys.Get(keyId.Value);

            if (_startedUnrestricted)
            {
                // The key had no entry before, so undo deletes whatever entry execution left
                // behind rather than re-adding the type.
                registry.AllowedTypes.Remove(key);
            }
            else
            {
                // An entry already existed, so undo only puts this one type back into it.
                registry.AddTypeToTraitWhitelist(key, registry.Types.Get(typeId.Value));
            }
        }
    }
}
