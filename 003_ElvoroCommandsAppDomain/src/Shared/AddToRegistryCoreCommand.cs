using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Shared
{
    /// <summary>
    /// The shared base for commands that add an already-constructed named
    /// entity to a registry.
    ///
    /// A subclass supplies the shallow clone of the registry, the register
    /// and unregister hooks, and the shadow-building call. The optional
    /// <c>keys</c> selector lets the command skip an entity the registry
    /// already holds.
    /// </summary>
    public abstract class AddToRegistryCoreCommand<TRegistry, TEntity> : Command
        where TEntity : class, IUnique, IName
    {
        private readonly Func<TRegistry, TRegistry> _cloneShallow;
        private readonly Func<TRegistry, NamedIdentitySet<TEntity>>? _keys;
        private readonly Func<TRegistry> _resolveRegistry;

        /// <summary>Stores the entity in the registry.</summary>
        protected abstract void Register(TRegistry registry, TEntity entity);

        /// <summary>Forgets the entity; the inverse of <see cref="Register"/>.</summary>
        protected abstract void Unregister(TRegistry registry, TEntity entity);

        /// <summary>
        /// Builds the shadow command over a supplied registry resolver.
        /// </summary>
        protected abstract Command CreateShadowOver(Func<TRegistry> resolveClone);

        protected AddToRegistryCoreCommand(
            Func<TRegistry> resolveRegistry,
            TEntity entity,
            Func<TRegistry, TRegistry> cloneShallow,
            Func<TRegistry, NamedIdentitySet<TEntity>>? keys = null)
        {
            _resolveRegistry = resolveRegistry;
            Entity = entity;
            _cloneShallow = cloneShallow;
            _keys = keys;
        }

        protected TEntity Entity { get; }

        public override ChangeSet DescribeChanges()
            => CommandChangeScope.Describe<TEntity>(ChangeAspects.Structure | ChangeAspects.Metadata);

        /// <summary>
        /// Resolving the registry here surfaces a failing resolver before execution rather than
        /// midway through it.
        /// </summary>
        protected override void ValidateResolution()
        {
            base.ValidateResolution();
            _ = _resolveRegistry();
        }

        /// <summary>
        /// With no key selector the add always counts as work; with one, an entity whose id is
        /// already held is skipped.
        /// </summary>
        protected override bool HasWork()
            => _keys is null || !_keys(_resolveRegistry()).Exists(Entity.Id);

        /// <summary>
        /// Register and Unregister must be exact inverses, or undo leaves the registry different
        /// from before execution.
        /// </summary>
        protected override void DoExecute() => Register(_resolveRegistry(), Entity);

        protected override void DoUndo() => Unregister(_resolveRegistry(), Entity);

        /// <summary>
        /// Sealed so every subclass shadows over a shallow clone of the registry, taken once and
        /// reused by the resolver.
        /// </summary>
        protected sealed override Command CreateShadowCommand()
        {
            var clone = _cloneShallow(_resolveRegistry());
            return CreateShadowOver(() => clone);
        }
    }
}
