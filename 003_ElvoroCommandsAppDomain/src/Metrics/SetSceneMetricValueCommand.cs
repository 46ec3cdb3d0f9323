using System;
using System.Linq;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Metrics {
    /// <summary>
    /// Sets a metric value on a scene, adding the <see cref="MetricValue"/>
    /// if the scene doesn't already have one for this key. Undo of an
    /// existing value's update restores its prior value;
    /// undo of the "first score on this scene" removes the pair entirely.
    ///
    /// MetricValues are scene metadata, not geometry.
    /// </summary>
    public class SetSceneMetricValueCommand : Command {
        /// <summary>
        /// Resolved again at each step rather than cached, so a shadow can swap in its deep clone.
        /// </summary>
        private readonly Func<SceneData> _resolveScene;
        private readonly MetricKeyId _metricKeyId;
        private readonly double _newValue;
        private readonly Func<MetricKeyId, bool> _definitionExists;
        private readonly Guid _sceneId;
        /// <summary>
        /// Filled at admission, not construction, so undo restores the value present when the
        /// command actually ran.
        /// </summary>
        private double _originalValue;
        private bool _wasPresent;
        /// <summary>
        /// Created once in the constructor so a redo re-adds an entry with the same id undo
        /// searches for.
        /// </summary>
        private readonly MetricValueId _pendingCreateId;

        public SetSceneMetricValueCommand(
            Func<SceneData> resolveScene,
            MetricKeyId metricKeyId,
            double newValue,
            Func<MetricKeyId, bool> definitionExists) {
            _resolveScene = resolveScene;
            _metricKeyId = metricKeyId;
            _newValue = newValue;
            _definitionExists = definitionExists ?? throw new ArgumentNullException(nameof(definitionExists));
            // The scene is resolved eagerly here, so the delegate must already yield a scene at
            // construction.
            _sceneId = _resolveScene().Id.Value;
            _pendingCreateId = MetricValueId.New();
        }

        public SetSceneMetricValueCommand(
            SceneData scene,
            MetricKeyId metricKeyId,
            double newValue,
            Func<MetricKeyId, bool> definitionExists)
            : this(() => scene, metricKeyId, newValue, definitionExists) { }

        public override ChangeSet? DescribeChanges()
            => ChangeSet.Create(EntityKinds.Scene, ChangeAspects.Metadata | ChangeAspects.Content);

        // The target SceneData is captured by reference; the shadow must
        // bind its own CloneDeep through this factory hook.
        protected override Command CreateShadowCommand() {
            var liveScene = _resolveScene();
            var clonedScene = liveScene.CloneDeep();
            return new SetSceneMetricValueCommand(clonedScene, _metricKeyId, _newValue, _definitionExists);
        }

        // Unknown metric → throw. Admission snapshots the original value
        // for undo; an unchanged value is no work.

        protected override void ValidateResolution() {
            base.ValidateResolution();
            // Fails when the key's definition is gone, for example after deletion, so no score
            // points at a missing key.
            if (!_definitionExists(_metricKeyId))
                throw new HighLevelValidateException(
                    "Cannot score a metric until its definition has been restored.");
        }

        protected override void ValidateAdmission() {
            base.ValidateAdmission();
            var existing = _resolveScene().GetMetricValue(_metricKeyId);
            // Zero is only a placeholder when absent; undo then removes the entry instead of
            // writing zero.
            _wasPresent = existing != null;
            _originalValue = existing?.Value ?? 0.0;
        }

        protected override bool HasWork() {
            var existing = _resolveScene().GetMetricValue(_metricKeyId);
            // A missing score always has work — execution creates one.
            return existing == null || Math.Abs(existing.Value - _newValue) > double.Epsilon;
        }

        protected override void DoExecute() {
            var scene = _resolveScene();
            var existing = scene.GetMetricValue(_metricKeyId);
            if (existing != null) {
                existing.Value = _newValue;
            } else {
                // A first score creates a new entry under the pending id rather than a fresh one.
                scene.Metrics.Add(new MetricValue(_pendingCreateId, _metricKeyId, _newValue));
            }
        }

        protected override void DoUndo() {
            var scene = _resolveScene();
            if (_wasPresent) {
                // Restore the prior value on the existing entry.
                var existing = scene.GetMetricValue(_metricKeyId);
                // If the entry has vanished since, undo does nothing instead of recreating it.
                if (existing != null) existing.Value = _originalValue;
            } else {
                // Remove the entry we added, identified by Id rather
                // than by reference.
                var added = scene.Metrics.Items.FirstOrDefault(v => v.Id == _pendingCreateId);
                // Lookup by id works even if the list holds a different instance after cloning or
                // restore.
                if (added != null) scene.Metrics.Remove(added);
            }
        }
    }
}
