using System.Collections.Generic;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

namespace Elvoro.AppDomain.BetaReading;

/// <summary>One flattened scene-browser row: a scene plus the story-folder structure, kept as separate data so the
/// UI escapes every path segment itself (no pre-escaped strings). This VM is intentionally not a workspace
/// participant -- no ISubscriber, not added to any modified-instance set: it is a disposable view built fresh on
/// each refresh.
///
/// Carries the particular <see cref="SceneFolder"/> that actually holds the scene, as distinct from
/// <see cref="FolderPath"/> (the title projection of its path), so that checks can resolve against this instance
/// even where two sibling folders share a title.</summary>
public sealed record BetaFeedbackSceneRow(SceneData Scene, SceneFolder Parent, IReadOnlyList<string> FolderPath);
