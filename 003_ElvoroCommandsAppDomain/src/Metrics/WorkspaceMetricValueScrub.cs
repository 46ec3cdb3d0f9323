using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Metrics {
    /// <summary>
    /// Builds the scrub of metric values pointing at a deleted key — one
    /// <see cref="RemoveSceneMetricValueCommand"/> per affected scene.
    /// </summary>
    public static class WorkspaceMetricValueScrub {
        public static IEnumerable<Command> BuildScrubCommands(
            MetricRegistry registry,
            WorkspaceManager workspace,
            MetricKeyId metricKeyId) {
            // One removal command per scene that uses the key; a scene with no value yields
            // nothing.
            foreach (var scene in registry.FindUsages(metricKeyId, workspace.GetAllSceneData())) {
                // Copy to a local so each command's closure holds its own scene.
                var capturedScene = scene;
                yield return new RemoveSceneMetricValueCommand(() => capturedScene, metricKeyId);
            }
        }

        /// <summary>
        /// How many scene metric values point at <paramref name="metricKeyId"/>
        /// — the count the cascade confirmation states.
        /// </summary>
        public static int CountReferences(
            MetricRegistry registry,
            WorkspaceManager workspace,
            MetricKeyId metricKeyId)
            => registry.FindUsages(metricKeyId, workspace.GetAllSceneData()).Count;

        /// <summary>
        /// The app-tier overload: walks every workspace's live scenes, then
        /// the recycle bin's stashed scenes, then the scene instances the
        /// undo history has captured.
        /// </summary>
        public static IEnumerable<Command> BuildScrubCommands(
            MetricRegistry registry,
            IEnumerable<WorkspaceManager> workspaces,
            MetricKeyId metricKeyId,
            RecycleBin? recycle = null,
            IUndoHistoryRegistry? undoHistoryRegistry = null) {
            // Order is live workspaces, then recycle bin, then undo history; results are lazy, so
            // enumeration happens when the caller iterates.
            foreach (var workspace in workspaces)
                foreach (var cmd in BuildScrubCommands(registry, workspace, metricKeyId))
                    yield return cmd;
            if (recycle != null) {
                // Recycled scenes are scrubbed too, so restoring one brings back no value for the
                // deleted key.
                foreach (var scene in registry.FindUsages(metricKeyId, Recycle.RecycledSceneDataScan.AllSceneData(recycle))) {
                    var capturedScene = scene;
                    yield return new RemoveSceneMetricValueCommand(() => capturedScene, metricKeyId);
                }
            }
            if (undoHistoryRegistry != null) {
                // Scenes captured by undo history are scrubbed too, so undoing back to them cannot
                // revive a dangling value.
                foreach (var scene in registry.FindUsages(metricKeyId, undoHistoryRegistry.EnumerateCapturedInstances<SceneData>())) {
                    var capturedScene = scene;
                    yield return new RemoveSceneMetricValueCommand(() => capturedScene, metricKeyId);
                }
            }
        }

        /// <summary>
        /// The app-tier twin of the <see cref="CountReferences(MetricRegistry,
        /// WorkspaceManager, MetricKeyId)"/> overload above.
        /// </summary>
        public static int CountReferences(
            MetricRegistry registry,
            IEnumerable<WorkspaceManager> workspaces,
            MetricKeyId metricKeyId,
            RecycleBin? recycle = null,
            IUndoHistoryRegistry? undoHistoryRegistry = null) {
            // Counts the same three sources as the builder so the confirmation number matches the
            // scrubbed scenes; a null source adds zero.
            var count = workspaces.Sum(workspace => CountReferences(registry, workspace, metricKeyId));
            if (recycle != null)
                count += registry.FindUsages(metricKeyId, Recycle.RecycledSceneDataScan.AllSceneData(recycle)).Count;
            if (undoHistoryRegistry != null)
                count += registry.FindUsages(metricKeyId, undoHistoryRegistry.EnumerateCapturedInstances<SceneData>()).Count;
            return count;
        }
    }
}
