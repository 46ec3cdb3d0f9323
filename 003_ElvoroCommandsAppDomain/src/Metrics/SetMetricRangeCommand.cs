using System;
using Elvoro.AppDomain.Metrics;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Metrics {
    /// <summary>
    /// Sets a metric's plausible range — and its expects-complete flag —
    /// as one undoable property change. Both values live on the key,
    /// which the command resolves through the project's
    /// <see cref="MetricRegistry"/>.
    ///
    /// The range arrives ordered, so a swapped min/max pair is stored
    /// the right way round.
    /// </summary>
    public class SetMetricRangeCommand : PropertySetCommand<MetricKey, (double Min, double Max, bool ExpectedComplete)> {
        /// <summary>
        /// The target key is looked up by id on each resolve, so the command follows whatever
        /// registry the delegate returns at that time.
        /// </summary>
        public SetMetricRangeCommand(
            Func<MetricRegistry> resolveRegistry,
            MetricKeyId keyId,
            double newMin,
            double newMax,
            bool newExpectedComplete)
            : base(
                () => resolveRegistry().Keys.Get(keyId.Value),
                Ordered(newMin, newMax, newExpectedComplete),
                key => (key.Min, key.Max, key.ExpectedComplete),
                (key, value) => {
                    // Range and flag are written together so undo restores all three as one value;
                    // the pair reaching here is already ordered.
                    key.SetRange(value.Min, value.Max);
                    key.ExpectedComplete = value.ExpectedComplete;
                },
                key => key.CloneShallow(),
                (a, b) =>
                    Math.Abs(a.Min - b.Min) <= double.Epsilon &&
                    Math.Abs(a.Max - b.Max) <= double.Epsilon &&
                    a.ExpectedComplete == b.ExpectedComplete,
                changeAspects: ChangeAspects.Everything) { }

        /// <summary>
        /// Orders the min/max pair. A swapped pair is repaired here
        /// rather than rejected.
        /// </summary>
        private static (double Min, double Max, bool ExpectedComplete) Ordered(
            double min, double max, bool expectedComplete)
            => min <= max ? (min, max, expectedComplete) : (max, min, expectedComplete);

        /// <summary>
        /// Only the key's id is kept, not the key object, so a later resolve finds the key through
        /// the registry.
        /// </summary>
        public SetMetricRangeCommand(
            MetricRegistry registry,
            MetricKey key,
            double newMin,
            double newMax,
            bool newExpectedComplete)
            : this(() => registry, key.Id, newMin, newMax, newExpectedComplete) { }
    }
}
