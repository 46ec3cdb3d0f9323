/*
 * Adds beats to a scene's beat track through an identity-add base command, reaching the scene
 * through a stored resolver delegate so each lookup sees whatever scene the resolver returns at
 * that moment.
 */
using System;
using System.Collections.Generic;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;
using SceneData = Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData;

using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

/// <summary>
/// Adds beats to a scene.
/// </summary>
public partial class AddBeatCommand : IdentityAddCommand<BeatData>
{
    /// <summary>
    /// Invoked again on every use rather than cached, so the beat track is always read from the
    /// scene the resolver currently returns.
    /// </summary>
    private Func<SceneData> _resolveScene;

    /// <summary>
    /// Wraps a fixed scene in a delegate that always returns that same instance.
    /// </summary>
    public AddBeatCommand(
        SceneData scene,
        IReadOnlyList<BeatData> items,
        int? addIndex = null
    ) : this(() => scene, items, addIndex)
    { }

    public override string DisplayLabel => "Add beat";

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // The result is discarded; the call matters only because a resolver that throws fails
        // validation here.
        _ = _resolveScene();
    }

    private IdentityTrack<BeatData> ResolveBeats() => _resolveScene().Beats;
}
