/*
 * Sets the concept text of a focus by giving the property-set base a lookup, a getter, a setter
 * and a shallow-clone function, with the change tagged as metadata only.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Commands.AppDomain.Shared;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

public class SetFocusConceptCommand(
  Func<WorkspaceManager> resolveWorkspace,
  FocusId focusId,
  string? newConcept)
  : PropertySetCommand<Focus, string?>(
    () => FindFocus(resolveWorkspace(), focusId),
    newConcept,
    focus => focus.Concept,
    (focus, value) => focus.Concept = value,
    focus => focus.CloneShallow(),
    changeAspects: ChangeAspects.Metadata)
{
  /// <summary>
  /// Binds a fixed workspace and keeps only the focus id, so each later lookup finds the focus
  /// again by id.
  /// </summary>
  public SetFocusConceptCommand(
    WorkspaceManager workspace,
    Focus focus,
    string? newConcept)
    : this(() => workspace, focus.Id, newConcept) { }

  private static Focus FindFocus(WorkspaceManager workspace, FocusId focusId)
  {
    return workspace.FindFocus(focusId) ??
      throw new HighLevelValidateException("The focus was not found in the workspace.");
  }
}
