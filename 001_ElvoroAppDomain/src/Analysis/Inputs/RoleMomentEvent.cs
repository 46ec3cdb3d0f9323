using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.Ids;

namespace Elvoro.AppDomain.Analysis.Inputs;

/// <summary>
/// A storyline role bound to a story element, with the scene and positional key it occurred at.
/// </summary>
internal sealed record RoleMomentEvent(
    AnalysisInputSource Source,
    SceneId SceneId,
    int SceneIndex,
    AnalysisMomentPosition Position,
    string Label,
    TagId TagId,
    ThreadRole Role);
