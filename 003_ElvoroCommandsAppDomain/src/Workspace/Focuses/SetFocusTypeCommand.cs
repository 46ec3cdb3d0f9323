/*
 * Changes a focus's type as a group command that reaches the workspace through a delegate, so the
 * same logic runs on the live workspace or on an isolated clone. Validation checks that the focus
 * still resolves and stops the root from becoming a Choice. HasGroupWork skips a type that is
 * already set, and population queues any removals before the final type write.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Commands.AppDomain.Shared;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

/// <summary>
/// Changes a focus's type as a group. Switching to Character also removes the consequences on
/// every incoming connector, so undo restores them together with the old type.
/// </summary>
public sealed class SetFocusTypeCommand(Func<WorkspaceManager> resolveWorkspace, FocusId focusId, FocusType newType) : GroupCommand
{
  public SetFocusTypeCommand(WorkspaceManager workspace, Focus focus, FocusType newType) : this(() => workspace, focus.Id, newType) { }

  public override string DisplayLabel => "Set focus type";

  protected override void ValidateResolution()
  {
    base.ValidateResolution();
    // The result is discarded. The call only serves to throw if the focus no longer resolves.
    FindFocus(resolveWorkspace(), focusId);
  }

  protected override void ValidateAdmission()
  {
    base.ValidateAdmission();

    var workspace = resolveWorkspace();
    // A null RootFocusId does not compare equal, so a workspace with no root admits any type.
    if (newType == FocusType.Choice && workspace.RootFocusId?.Equals(focusId) == true)
    {
      throw new HighLevelValidateException("The story root cannot be a Choice focus.");
    }
  }

  protected override bool HasGroupWork()
  {
    return FindFocus(resolveWorkspace(), focusId).Type != newType;
  }

  protected override void PopulateCommands()
  {
    var focus = FindFocus(resolveWorkspace(), focusId);
    if (newType == FocusType.Character)
    {
      // Connectors with no consequences are skipped, so no empty removal is queued. Each remaining
      // connector gets one command with all its consequence ids, copied into an array when it is
      // queued.
      foreach (var connection in focus.Incoming.Items
        .Where(connection => connection.Consequences.Items.Count > 0))
      {
        AddCommand(new RemoveConnectorConsequenceCommand(
          resolveWorkspace,
          connection.Id,
          connection.Consequences.Items.Select(item => item.Id).ToArray()));
      }
    }

    // This is added last, so the type is written only after the removals queued above.
    AddCommand(new SetFocusTypeValueCommand(resolveWorkspace, focusId, newType));
  }

  protected override Command CreateShadowCommand()
  {
    var workspace = resolveWorkspace();
    var focus = FindFocus(workspace, focusId);
    var connectionIds = focus.Incoming.Items
      .Select(connection => connection.Id)
      .ToArray();
    // Collects both ends of every incoming connector plus the focus itself, without duplicates, so
    // the clone isolates each focus the shadow can touch.
    var focusIds = focus.Incoming.Items
      .SelectMany(connection => new[] { connection.FromId, connection.ToId })
      .Append(focusId)
      .Distinct()
      .ToArray();

    var workspaceClone = workspace.CloneShallowWithFocusesIsolated(
      focusIds,
      connectionIds);

    return new SetFocusTypeCommand(() => workspaceClone, focusId, newType);
  }

  private static Focus FindFocus(WorkspaceManager workspace, FocusId focusId)
  {
    return workspace.FindFocus(focusId) ??
      throw new HighLevelValidateException("The focus was not found in the workspace.");
  }

  /// <summary>
  /// A leaf command that writes through Focus.SetType rather than assigning the property. It is
  /// tagged as both metadata and content.
  /// </summary>
  private sealed class SetFocusTypeValueCommand(
    Func<WorkspaceManager> resolveWorkspace,
    FocusId targetFocusId,
    FocusType type)
    : PropertySetCommand<Focus, FocusType>(
      () => FindFocus(resolveWorkspace(), targetFocusId),
      type,
      focus => focus.Type,
      (focus, value) => focus.SetType(value),
      focus => focus.CloneShallow(),
      changeAspects: ChangeAspects.Metadata | ChangeAspects.Content);
}
