/*
 * Answers the scene-editor feedback tab's queries by delegating to the beta-feedback manager, the
 * metric registry and the per-project review snapshots, and routes disposition changes through the
 * command manager instead of writing them directly. The story id and project root come from
 * callbacks evaluated on every call, so results follow whichever project is current. Snapshot
 * prose is loaded lazily and cached against the root it was loaded for.
 */
using System;
using Elvoro.AvaloniaUI.BetaReading;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.BetaReading;
using Elvoro.Core.Ids;
using Elvoro.Persistence.ViewerArtifact;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.Feedback;

/// <summary>
/// Adapts the current project's feedback stores for the scene-editor tab.
/// </summary>
public sealed class SceneFeedbackSource : ISceneFeedbackSource
{
    private readonly BetaFeedbackManager _feedback;
    private readonly MetricRegistry _metrics;
    /// <summary>
    /// Stored as delegates rather than values so each query reads the current story and project
    /// root at call time.
    /// </summary>
    private readonly Func<Guid> _resolveStoryId;
    private readonly Func<string> _resolveProjectRoot;
    private readonly CommandManager _commandManager;

    /// <summary>
    /// Root the cached snapshots were loaded from; compared against the live root to decide whether
    /// the cache is still valid.
    /// </summary>
    private string? _snapshotRoot;
    private ReviewSnapshotProse? _snapshots;

    public SceneFeedbackSource(
        BetaFeedbackManager feedback,
        MetricRegistry metrics,
        Func<Guid> resolveStoryId,
        Func<string> resolveProjectRoot,
        CommandManager commandManager)
    {
        _feedback = feedback ?? throw new ArgumentNullException(nameof(feedback));
        _metrics = metrics ?? throw new ArgumentNullException(nameof(metrics));
        _resolveStoryId = resolveStoryId ?? throw new ArgumentNullException(nameof(resolveStoryId));
        _resolveProjectRoot = resolveProjectRoot ?? throw new ArgumentNullException(nameof(resolveProjectRoot));
        _commandManager = commandManager ?? throw new ArgumentNullException(nameof(commandManager));
    }

    public bool HasFeedbackForStory() =>
        SceneFeedbackDigest.HasFeedbackForStory(_feedback, _resolveStoryId());

    public SceneFeedbackDigest DigestFor(Guid sceneId) =>
        SceneFeedbackDigest.Build(_feedback, _metrics, sceneId);

    public string? SnapshotProse(Guid artifactId, Guid sceneId) =>
        Snapshots()?.SceneText(artifactId, sceneId);

    public void SetDisposition(BetaFeedbackDispositionKey key, BetaFeedbackDisposition disposition)
    {
        var feedback = _feedback;
        // The command receives a factory that returns the same manager captured in the local
        // variable.
        _commandManager.Execute(new SetBetaFeedbackDispositionCommand(
            () => feedback,
            key,
            disposition));
    }

    /// <summary>
    /// Reuses the cache only when it is non-null and the root matches ordinally. For example, after
    /// switching from root "A" to "B", this reloads for "B". A null load result is retried on the
    /// next call.
    /// </summary>
    private ReviewSnapshotProse? Snapshots()
    {
        var root = _resolveProjectRoot();
        if (_snapshots is not null
            && string.Equals(_snapshotRoot, root, StringComparison.Ordinal))
        {
            return _snapshots;
        }

        _snapshotRoot = root;
        _snapshots = ReviewSnapshotProse.ForProject(root);
        return _snapshots;
    }
}
