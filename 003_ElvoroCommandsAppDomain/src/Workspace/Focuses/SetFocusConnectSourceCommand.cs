using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Commands.AppDomain.Shared;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

/// <summary>
/// Makes a connector leave from a different focus. The caller moves the connector between the
/// focuses' Outgoing stacks; this only rewrites the id the connector itself records. All change
/// aspects are flagged because the connector's endpoints change.
/// </summary>
internal sealed class SetFocusConnectSourceCommand(
  Func<WorkspaceManager> resolveWorkspace,
  FocusConnectId connectId,
  FocusId sourceFocusId)
  : PropertySetCommand<FocusConnect, FocusId>(
    () => FindConnect(resolveWorkspace(), connectId),
    sourceFocusId,
    connect => connect.FromId,
    (connect, value) => connect.FromId = value,
    connect => connect.CloneShallow(),
    changeAspects: ChangeAspects.Everything)
{
  /// <summary>
  /// An unknown connector id is rejected; the new source id is not checked here.
  /// </summary>
  private static FocusConnect FindConnect(WorkspaceManager workspace, FocusConnectId connectId)
  {
    return workspace.FindConnect(connectId) ??
      throw new HighLevelValidateException("The connector was not found in the workspace.");
  }
}
