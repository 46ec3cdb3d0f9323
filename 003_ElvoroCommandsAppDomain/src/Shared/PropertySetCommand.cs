using System.Diagnostics.CodeAnalysis;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Shared;

#pragma warning disable MA0048 // The member options below each earn a base-level override; a file holding two class declarations is the accepted layout for them.

/// <summary>
/// A single property set that reconstructs its target on every move. Undo assigns the originally
/// stored value back rather than creating the inverse delta. The resolver is re-run on every move;
/// the target is never cached. Changes are declared against the target's entity kind with the
/// aspects given at construction (all aspects by default).
/// </summary>
public class PropertySetCommand<TTarget, TValue> : Command
{
    #region Constructors

    protected PropertySetCommand(
        Func<TTarget> resolveTarget,
        TValue newValue,
        Func<TTarget, TValue> get,
        Action<TTarget, TValue> set,
        Func<TTarget, TTarget> cloneTarget,
        Func<TValue, TValue, bool>? valuesEqual = null,
        ChangeAspects changeAspects = ChangeAspects.Everything)
    {
        _resolveTarget = resolveTarget;
        _newValue = newValue;
        _get = get;
        _set = set;
        _cloneTarget = cloneTarget;
        // A default comparer is used when none is given; for reference values this compares
        // identity unless TValue overrides Equals, so pass a comparer whenever equal content
        // should count as no change.
        _equals = valuesEqual ?? (static (a, b) => EqualityComparer<TValue>.Default.Equals(a, b));
        _aspects = changeAspects;
    }

    #endregion

    #region Fields

    private readonly ChangeAspects _aspects;
    private readonly Func<TTarget, TTarget> _cloneTarget;
    private readonly Func<TValue, TValue, bool> _equals;
    private readonly Func<TTarget, TValue> _get;
    private readonly TValue _newValue;
    private readonly Func<TTarget> _resolveTarget;
    private readonly Action<TTarget, TValue> _set;

    /// <summary>
    /// Remains default until admission runs; undo assigns whatever was captured at that point.
    /// </summary>
    private TValue _original = default!;

    #endregion

    #region Methods

    public override ChangeSet DescribeChanges()
        => ChangeSet.Create(CommandChangeScope.ForEntity<TTarget>(), _aspects);

    protected TTarget ResolveTarget() => _resolveTarget();

    /// <summary>Re-resolves the target (after every move), so a target that has left the registry refuses the command.</summary>
    protected override void ValidateResolution() => _resolveTarget();

    protected override void ValidateAdmission()
    {
        // Captured at admission, not in the constructor: the target may only come to exist within an admitted group.
        _original = _get(_resolveTarget());
    }

    /// <summary>
    /// When the captured value already equals the new one, the command reports no work.
    /// </summary>
    protected override bool HasWork() => !_equals(_original, _newValue);

    protected override void DoExecute() => _set(_resolveTarget(), _newValue);
    protected override void DoUndo() => _set(_resolveTarget(), _original);

    /// <summary>
    /// The shadow takes no aspects because it describes no changes of its own; it only replays the
    /// write against a clone.
    /// </summary>
    protected override Command CreateShadowCommand()
        => new ProbeShadowCommand(_resolveTarget, _newValue, _get, _set, _cloneTarget, _equals);

    #endregion

    #region Private Nested Types

    /// <summary>Replays the value write on the cloned target.</summary>
    private sealed class ProbeShadowCommand : Command
    {
        private readonly Func<TTarget> _resolveTarget;
        private readonly TValue _newValue;
        private readonly Func<TTarget, TValue> _get;
        private readonly Action<TTarget, TValue> _set;
        private readonly Func<TTarget, TTarget> _cloneTarget;
        private readonly Func<TValue, TValue, bool> _equals;

        private TValue _original = default!;

        public ProbeShadowCommand(Func<TTarget> resolveTarget, TValue newValue, Func<TTarget, TValue> get,
            Action<TTarget, TValue> set, Func<TTarget, TTarget> cloneTarget, Func<TValue, TValue, bool> valuesEqual)
        {
            _resolveTarget = resolveTarget;
            _newValue = newValue;
            _get = get;
            _set = set;
            _cloneTarget = cloneTarget;
            _equals = valuesEqual;
        }

        /// <summary>
        /// The original value is read from the live target, while the write lands on a clone, so
        /// the probe never mutates the real entity.
        /// </summary>
        protected override void ValidateAdmission() => _original = _get(_resolveTarget());
        protected override bool HasWork() => !_equals(_original, _newValue);
        protected override void DoExecute() => _set(_cloneTarget(_resolveTarget()), _newValue);
        /// <summary>Undo retraces the real apply, never the shadow.</summary>
        protected override void DoUndo() { }

        /// <summary>
        /// Throws on purpose: a shadow is a single level deep.
        /// </summary>
        protected override Command CreateShadowCommand() => throw new NotSupportedException("A probe shadow is not itself shadowed.");
    }

    #endregion
}
