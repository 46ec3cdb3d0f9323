/*
 * Maps each of the four domain thread roles to the viewer role of the same name; any other value,
 * such as an undefined cast integer, throws ArgumentOutOfRangeException.
 */
using System;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Viewer.Contracts.Library;

namespace Elvoro.Persistence.ViewerArtifact;

internal static class ViewerThreadRoleProjector
{
   internal static ViewerThreadRole Project (ThreadRole role) =>
      role switch
      {
         ThreadRole.Plant => ViewerThreadRole.Plant,
         ThreadRole.Reveal => ViewerThreadRole.Reveal,
         ThreadRole.Misdirect => ViewerThreadRole.Misdirect,
         ThreadRole.Payoff => ViewerThreadRole.Payoff,
         _ => throw new ArgumentOutOfRangeException (nameof (role), role, "Unknown thread role.")
      };
}
