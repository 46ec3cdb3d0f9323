/*
 * Removes the value row for one metric key from a scene and puts it back at its original position
 * on undo. Admission finds the row and its index. Execute and undo both reuse that captured
 * instance, so admission must run before either of them.
 */
using Elvoro.AppDomain.Metrics;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using SceneData = Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData;

namespace Elvoro.Commands.AppDomain.Metrics;

/// <summary>
/// Removes one (scene, metric key) value row.
/// </summary>
public class RemoveSceneMetricValueCommand : Command
{
    private Func<SceneData> _resolveScene;
    private MetricKeyId _metricKeyId;
    private readonly Guid _sceneId;
    [CreationOwned]
    private MetricValue? _removed;
    private int _originalIndex;

    public RemoveSceneMetricValueCommand(Func<SceneData> resolveScene, MetricKeyId metricKeyId)
        : base()
    {
        _resolveScene = resolveScene;
        _metricKeyId = metricKeyId;
        // The scene resolver is invoked here, so it must already return a scene when the command
        // is constructed.
        _sceneId = _resolveScene().Id.Value;
        _originalIndex = -1;
    }

    public RemoveSceneMetricValueCommand(SceneData scene, MetricKeyId metricKeyId)
        : this(() => scene, metricKeyId)
    {
    }

    /// <inheritdoc />
    public override ChangeSet DescribeChanges()
    {
        return ChangeSet.Create(entities: EntityKinds.Scene, aspects: ChangeAspects.Content);
    }

    protected override Command CreateShadowCommand()
    {
        // The shadow works on a deep copy of the scene and leaves the live one untouched.
        return new RemoveSceneMetricValueCommand(_resolveScene().CloneDeep(), _metricKeyId);
    }

    protected override bool HasWork()
    {
        return _removed is not null;
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        SceneData scene = _resolveScene();
        // Only the first matching row is taken. If none matches, the index stays -1 and HasWork
        // reports false.
        _removed = scene.Metrics.Items.FirstOrDefault(value => value.MetricKeyId == _metricKeyId);
        _originalIndex = _removed is null ? -1 : scene.Metrics.IndexOf(_removed);
    }

    /// <inheritdoc />
    protected override void DoExecute()
    {
        SceneData scene = _resolveScene();
        scene.Metrics.Remove(_removed!);
    }

    /// <inheritdoc />
    protected override void DoUndo()
    {
        SceneData scene = _resolveScene();
        scene.Metrics.Insert(_originalIndex, _removed!);
    }
}
