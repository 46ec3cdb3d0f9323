/*
 * Holds a single host reference that SetActiveHost replaces, so the last registration wins.
 * Listing and switching both forward to that host. Before any registration, listing returns an
 * empty list and switching returns null.
 */
using System;
using System.Collections.Generic;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.Core.Ids;
using Elvoro.AvaloniaUI.Library.Views.Shared;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;

/// <summary>Routes scene-switch requests to the most recently registered host; with no host,
/// lists no scenes and switches nothing.</summary>
internal sealed class SceneSwitchService : ISceneSwitchService
{
    private IFocusSceneSwitchHost? _activeHost;

    /// <summary>
    /// The order comes from FocusSceneCatalog, built from the host's story, off-screen and
    /// potential scene positions.
    /// </summary>
    public IReadOnlyList<FocusSceneChoice> ScenesInLibraryOrder() =>
        _activeHost is { } host
            ? FocusSceneCatalog.BuildOrdered(
                host.StoryScenePosition, host.OffScreenScenePosition, host.PotentialScenePosition)
            : [];

    /// <summary>
    /// Returns null when no host is registered, whatever sceneId is passed.
    /// </summary>
    public DraftPaneViewModel? SwitchTo(SceneId sceneId) => _activeHost?.SwitchToScene(sceneId);

    public void SetActiveHost(IFocusSceneSwitchHost host)
    {
        // Rejecting null means no member here can reset the host once one is set.
        ArgumentNullException.ThrowIfNull(host);
        _activeHost = host;
    }
}
