using System.Collections.Generic;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

namespace Elvoro.AppDomain.BetaReading;

/// <summary>The generate-window destination tree's unit of eligibility: a folder, or a single scene, carrying its
/// title and folder path plus exactly the scene set the generate path targets. One shape, both levels: a scene row
/// is just a folder row whose Scenes is that scene alone; every folder row's Scenes is its whole scene subtree,
/// already flattened.</summary>
public sealed record BetaFeedbackUnitRow(System.Guid TargetId, BetaFeedbackTargetKind Kind, string Title,
    IReadOnlyList<string> FolderPath, IReadOnlyList<SceneData> Scenes);
