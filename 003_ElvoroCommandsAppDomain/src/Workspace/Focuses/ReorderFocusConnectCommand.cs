/*
 * Moves one outgoing connect of a source focus to a new position in that focus's Outgoing list
 * through the identity shift base command.
 */
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses
{
    /// <summary>
    /// Reorders one outgoing focus connect within its source focus.
    /// </summary>
    public sealed class ReorderFocusConnectCommand : IdentityShiftCommand<FocusConnect>
    {
        /// <summary>
        /// The source focus is resolved inside the delegate passed to the base, and a null result
        /// throws HighLevelValidateException before Outgoing is read.
        /// </summary>
        public ReorderFocusConnectCommand(
            Func<FocusId, Focus> resolveFocus,
            FocusId sourceFocusId,
            FocusConnectId connectionId,
            int dropIndex)
            : base(() => (resolveFocus(sourceFocusId)
                ?? throw new HighLevelValidateException("The source focus was not found in the workspace.")).Outgoing,
                connectionId.Value, dropIndex)
        {
        }
    }
}
