/*
 * Moves a batch of items, keyed by Guid, from recorded before-values to after-values as a single
 * command. Execute writes each after-value through the applyValue delegate and undo writes each
 * before-value, so both ends come from the caller and nothing is read back from the items. Item
 * lookup, the existence check, value comparison and cloning are all delegates, which lets the
 * class work over any manager type. The shadow command is a copy built over a clone of the manager
 * that shares the same moves and delegates.
 */
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Shared
{
    /// <summary>
    /// One logged, shadow-validated command that moves a batch of live items
    /// from a recorded before-value to a recorded after-value.
    /// </summary>
    /// <remarks>
    /// The shadow pass runs over a clone of the manager. One command for the
    /// whole batch undoes in one step.
    /// </remarks>
    public class BatchTransitionCommand<TManager, TItem, TValue> : Command
    {
        private readonly ChangeAspects _aspects;
        private readonly Action<TItem, TValue> _applyValue;
        private readonly Func<TManager, TManager> _cloneManager;

        /// <summary>
        /// Keyed by item id; each entry holds the value restored on undo and the value set on
        /// execute. It is stored as given and shared with the shadow copy.
        /// </summary>
        private readonly IReadOnlyDictionary<Guid, (TValue before, TValue after)> _moves;

        private readonly Func<TManager, Guid, TItem> _resolveItem;

        private readonly Func<TManager> _resolveManager;

        /// <summary>
        /// Receives the manager and the full id list in one call, so the check covers the whole
        /// batch at once.
        /// </summary>
        private readonly Action<TManager, IReadOnlyList<Guid>> _validateExist;

        /// <summary>
        /// Used by HasWork in place of Equals, so the caller decides what counts as an unchanged
        /// value.
        /// </summary>
        private readonly Func<TValue, TValue, bool> _valuesEqual;

        protected BatchTransitionCommand(
            Func<TManager> resolveManager,
            IReadOnlyDictionary<Guid, (TValue before, TValue after)> moves,
            Func<TManager, Guid, TItem> resolveItem,
            Action<TItem, TValue> applyValue,
            Action<TManager, IReadOnlyList<Guid>> validateExist,
            Func<TValue, TValue, bool> valuesEqual,
            Func<TManager, TManager> cloneManager,
            ChangeAspects aspects = ChangeAspects.Everything)
        {
            _resolveManager = resolveManager;
            _moves = moves;
            _resolveItem = resolveItem;
            _applyValue = applyValue;
            _validateExist = validateExist;
            _valuesEqual = valuesEqual;
            _cloneManager = cloneManager;
            _aspects = aspects;
        }

        public override ChangeSet DescribeChanges()
            => ChangeSet.Create(CommandChangeScope.ForEntity<TItem>(), _aspects);

        /// <summary>
        /// Work exists if at least one move changes its value: moves {a:(1,1), b:(2,3)} have work
        /// because of b, and an empty dictionary has none.
        /// </summary>
        protected override bool HasWork()
            => _moves.Any(move => !_valuesEqual(move.Value.before, move.Value.after));

        protected override void ValidateResolution()
        {
            base.ValidateResolution();

            // Every participant must resolve.
            _validateExist(_resolveManager(), _moves.Keys.ToList());
        }

        protected override void DoExecute()
        {
            var manager = _resolveManager();
            // Each item is resolved again from the current manager, in the dictionary's
            // enumeration order.
            foreach (var (id, move) in _moves)
                _applyValue(_resolveItem(manager, id), move.after);
        }

        protected override void DoUndo()
        {
            var manager = _resolveManager();
            // Writes the recorded before-values back; nothing captured at execute time is used.
            foreach (var (id, move) in _moves)
                _applyValue(_resolveItem(manager, id), move.before);
        }

        protected override Command CreateShadowCommand()
        {
            // The clone is made once, so the shadow's resolver returns the same instance on every
            // call. All other arguments, including _cloneManager, pass through unchanged.
            var clone = _cloneManager(_resolveManager());
            return new BatchTransitionCommand<TManager, TItem, TValue>(() => clone, _moves, _resolveItem, _applyValue, _validateExist, _valuesEqual, _cloneManager, _aspects);
        }
    }
}
