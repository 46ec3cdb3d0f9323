/*
 * Sets the free-text reason on a focus connector through the property-set base, marked as a
 * content change. A null reason is an accepted value.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Commands.AppDomain.Shared;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

public class SetFocusConnectReasonCommand(
  Func<WorkspaceManager> resolveWorkspace,
  FocusConnectId connectId,
  string? newReason)
  : PropertySetCommand<FocusConnect, string?>(
    () => FindConnect(resolveWorkspace(), connectId),
    newReason,
    connect => connect.ConnectReason,
    (connect, value) => connect.ConnectReason = value,
    connect => connect.CloneShallow(),
    changeAspects: ChangeAspects.Content)
{
  /// <summary>
  /// Binds a fixed workspace and keeps only the connector's id, so each use finds the connector
  /// again through FindConnect instead of holding the object passed in.
  /// </summary>
  public SetFocusConnectReasonCommand(
    WorkspaceManager workspace,
    FocusConnect connect,
    string? newReason)
    : this(() => workspace, connect.Id, newReason) { }

  private static FocusConnect FindConnect(WorkspaceManager workspace, FocusConnectId connectId)
  {
    return workspace.FindConnect(connectId) ??
      throw new HighLevelValidateException("The connector was not found in the workspace.");
  }
}
