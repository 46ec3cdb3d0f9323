/*
 * Sets a focus's color through the generic property-set command. The focus is found lazily, by id,
 * through a workspace resolver. The Color value is read and written through delegates, with a
 * shallow-clone delegate supplied. The change is reported as a metadata change.
 */
using System;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

/// <summary>
/// A command that changes a focus's color to a specified value.
/// </summary>
public class RecolorFocusCommand : PropertySetCommand<Focus, ItemColor>
{
	/// <summary>
	/// The lookup delegate resolves the workspace and finds the focus only when the base invokes
	/// it, so a missing focus surfaces then, not at construction.
	/// </summary>
	public RecolorFocusCommand(Func<WorkspaceManager> resolveWorkspace, FocusId focusId, ItemColor newColor)
		: base(
			() => FindFocus(resolveWorkspace(), focusId),
			newColor,
			focus => focus.Color,
			(focus, value) => focus.Color = value,
			focus => focus.CloneShallow(),
			null,
			ChangeAspects.Metadata)
	{
	}
	/// <summary>
	/// Keeps only the focus id and wraps the fixed workspace in a resolver, so later lookups go by
	/// id.
	/// </summary>
	public RecolorFocusCommand(WorkspaceManager workspace, Focus focus, ItemColor newColor)
		: this(() => workspace, focus.Id, newColor)
	{
	}

	/// <summary>
	/// Turns a null result from the workspace lookup into a HighLevelValidateException.
	/// </summary>
	private static Focus FindFocus(WorkspaceManager workspace, FocusId focusId)
		=> workspace.FindFocus(focusId)
		   ?? throw new HighLevelValidateException("The focus was not found in the workspace.");
}
