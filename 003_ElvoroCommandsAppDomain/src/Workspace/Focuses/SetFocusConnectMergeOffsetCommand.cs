/*
 * Sets the merge offset of a focus connector through the property-set base, and tags the change as
 * Everything rather than a narrower aspect.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Commands.AppDomain.Shared;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

internal sealed class SetFocusConnectMergeOffsetCommand(
  Func<WorkspaceManager> resolveWorkspace,
  FocusConnectId connectId,
  int mergeOffset)
  : PropertySetCommand<FocusConnect, int>(
    () => FindConnect(resolveWorkspace(), connectId),
    mergeOffset,
    connect => connect.MergeOffset,
    (connect, value) => connect.MergeOffset = value,
    connect => connect.CloneShallow(),
    changeAspects: ChangeAspects.Everything)
{
  private static FocusConnect FindConnect(WorkspaceManager workspace, FocusConnectId connectId)
  {
    // Looks the connector up by id on each call and turns a null result into a validation
    // exception, so a null never reaches the getter or setter.
    return workspace.FindConnect(connectId) ??
      throw new HighLevelValidateException("The connector was not found in the workspace.");
  }
}
