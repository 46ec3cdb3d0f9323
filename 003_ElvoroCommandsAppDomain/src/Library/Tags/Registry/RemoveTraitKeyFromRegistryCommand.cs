/*
 * Removes a trait key from the tag registry as an undoable group holding one core child. The outer
 * command checks that the key id resolves and then builds the child. The child captures the key at
 * resolution, then at admission records its index and a copy of its allowed-type set. Execution
 * drops the whitelist entry before removing or unregistering the key. Undo checks for a name
 * clash, reinserts the key at the recorded index and restores the set copy. Shadow commands run on
 * shallow registry clones.
 */
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.Registry
{
    // Removes a trait key from the registry together with its whitelist entry.
    // With preserveReferences, it only goes from the key table; without, the
    // key is unregistered.
    internal sealed class RemoveTraitKeyFromRegistryCommand : GroupCommand
    {
        private readonly Func<TagRegistry> resolveRegistry;
        private readonly TraitKeyId keyId;
        private readonly bool preserveReferences;

        public RemoveTraitKeyFromRegistryCommand(
            Func<TagRegistry> resolveRegistry, TraitKeyId keyId, bool preserveReferences = false)
        {
            this.resolveRegistry = resolveRegistry;
            this.keyId = keyId;
            this.preserveReferences = preserveReferences;
        }

        /// <summary>
        /// Takes the live key but keeps only its id; preserveReferences stays false, so this path
        /// unregisters the key.
        /// </summary>
        public RemoveTraitKeyFromRegistryCommand(TagRegistry registry, TraitKey key)
            : this(() => registry, key.Id) { }

        protected override Command CreateShadowCommand()
        {
            var cloned = resolveRegistry().CloneShallow();
            return new RemoveTraitKeyFromRegistryCommand(() => cloned, keyId, preserveReferences);
        }

        protected override void ValidateResolution()
        {
            base.ValidateResolution();
            // Called only for its lookup; the result is discarded.
            resolveRegistry().TraitKeys.Get(keyId.Value);
        }

        protected override void PopulateCommands()
        {
            var registry = resolveRegistry();
            var key = registry.TraitKeys.Get(keyId.Value);

            // Whitelist references to the key go with the key itself: the core command
            // erases the whole entry.
            AddCommand(new RemoveTraitKeyCoreCommand(resolveRegistry, keyId, preserveReferences));
        }

        // Removes the key and its whole whitelist entry; undo re-inserts the key at
        // its former index and restores a copy of the entry, if there was one.
        private sealed class RemoveTraitKeyCoreCommand : Command
        {
            private readonly Func<TagRegistry> resolveRegistry;
            private readonly TraitKeyId keyId;
            private readonly bool preserveReferences;

            /// <summary>
            /// For example, a key third in the table records 2, and undo inserts it back at 2.
            /// </summary>
            private int _index;
            [CreationOwned] private TraitKey _key;
            /// <summary>
            /// Null means the key had no whitelist entry, which undo must keep distinct from an
            /// empty set.
            /// </summary>
            [CreationOwned] private HashSet<TagType>? _allowedTypes;

            public RemoveTraitKeyCoreCommand(
                Func<TagRegistry> resolveRegistry, TraitKeyId keyId, bool preserveReferences)
            {
                this.resolveRegistry = resolveRegistry;
                this.keyId = keyId;
                this.preserveReferences = preserveReferences;
            }

            /// <summary>
            /// Always reports work, so the child is never skipped as a no-op.
            /// </summary>
            protected override bool HasWork() => true;

            protected override Command CreateShadowCommand()
            {
                var cloned = resolveRegistry().CloneShallow();
                return new RemoveTraitKeyCoreCommand(() => cloned, keyId, preserveReferences);
            }

            protected override void ValidateResolution()
            {
                base.ValidateResolution();
                _key = resolveRegistry().TraitKeys.Get(keyId.Value);
            }

            protected override void ValidateAdmission()
            {
                base.ValidateAdmission();

                var registry = resolveRegistry();
                _index = registry.TraitKeys.IndexOf(keyId.Value);

                // Copied rather than referenced, so later changes to the registry's set cannot
                // alter the snapshot.
                _allowedTypes = registry.AllowedTypes.TryGetValue(_key, out var allowed)
                    ? new HashSet<TagType>(allowed)
                    : null;
            }

            protected override void DoExecute()
            {
                var registry = resolveRegistry();

                // The whole-key whitelist entry goes with the key itself —
                // unconditionally, regardless of preserveReferences.
                registry.AllowedTypes.Remove(_key);

                if (preserveReferences)
                {
                    // Only the key table loses the key here; the other branch goes through
                    // UnregisterTraitKey instead.
                    registry.TraitKeys.Remove(_key);
                }
                else
                {
                    registry.UnregisterTraitKey(_key);
                }
            }

            protected override void PrepareUndo()
            {
                base.PrepareUndo();
                // The name-conflict check runs in PrepareUndo, ahead of DoUndo, so it can stop the
                // undo before the key is reinserted.
                resolveRegistry().TraitKeys.ThrowIfNameConflictsOnUndo(_key);
            }

            protected override void DoUndo()
            {
                var registry = resolveRegistry();
                registry.TraitKeys.Insert(_index, _key, true);

                if (_allowedTypes != null)
                {
                    // A second copy leaves _allowedTypes untouched, so a later redo and undo
                    // restore the same set again.
                    registry.AllowedTypes[_key] = new HashSet<TagType>(_allowedTypes);
                }
            }
        }
    }
}
