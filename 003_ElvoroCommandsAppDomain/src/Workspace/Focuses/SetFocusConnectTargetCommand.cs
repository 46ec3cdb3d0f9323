/*
 * Points a focus connector at a different target focus by replacing its ToId through the
 * property-set base, with the change tagged as Everything.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Commands.AppDomain.Shared;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

internal sealed class SetFocusConnectTargetCommand(
  Func<WorkspaceManager> resolveWorkspace,
  FocusConnectId connectId,
  FocusId targetFocusId)
  : PropertySetCommand<FocusConnect, FocusId>(
    () => FindConnect(resolveWorkspace(), connectId),
    targetFocusId,
    connect => connect.ToId,
    (connect, value) => connect.ToId = value,
    connect => connect.CloneShallow(),
    changeAspects: ChangeAspects.Everything)
{
  private static FocusConnect FindConnect(WorkspaceManager workspace, FocusConnectId connectId)
  {
    // Only the connector has to exist here. The target focus id is written as given and is not
    // looked up.
    return workspace.FindConnect(connectId) ??
      throw new HighLevelValidateException("The connector was not found in the workspace.");
  }
}
