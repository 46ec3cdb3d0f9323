/*
 * Immutable records describe drop positions, one by timestamp and index, one by focus with several
 * indices and optional flags, plus a validity result that carries a reason.
 */
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

internal sealed record TimestampDropTarget(Timestamp Timestamp, int DropIndex);

internal sealed record SceneDropTarget(
    Focus Focus,
    int GlobalDropIndex,
    int LocalDropIndex,
    int CommandLocalDropIndex,
    Rect AnchorRect,
    bool InsertsTime = false,
    bool FillsBlankSlot = false,
    bool SwapsCardBody = false,
    int? ForcedShiftSpaceDrop = null,
    bool IsNoOpInsertion = false);

public sealed record SceneDropValidation(bool IsValid, string Reason)
{
	/// <summary>
	/// A valid result gets a default reason when none is given, while Invalid has no default, so
	/// every failure must name its reason.
	/// </summary>
	public static SceneDropValidation Valid(string reason = "command can execute")
		=> new(true, reason);

	public static SceneDropValidation Invalid(string reason)
		=> new(false, reason);
}
