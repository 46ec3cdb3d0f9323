/*
 * Turns thread roles and event sources into what the Analytics views show. It converts the domain
 * role to the desktop ThreadRole enum, and a role to its label, icon name and palette colour.
 */
using System;

using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Analytics.Threads;

using Avalonia.Media;

namespace Elvoro.AvaloniaUI.Analytics.Controls.Threads
{
  public static class ThreadRoleVisuals
  {
    public static ThreadRole? DesktopRole(AnalyticsThreadRole? role)
    {
      // Null passes through as null; a non-null value outside the four known roles throws rather
      // than being mapped to a guessed role.
      if (role is null) { return null; }
      return role switch
      {
        AnalyticsThreadRole.Plant => ThreadRole.Plant,
        AnalyticsThreadRole.Reveal => ThreadRole.Reveal,
        AnalyticsThreadRole.Misdirect => ThreadRole.Misdirect,
        AnalyticsThreadRole.Payoff => ThreadRole.Payoff,
        _ => throw new ArgumentOutOfRangeException(nameof(role), role, "Unknown Analytics thread role.")
      };
    }

    public static string Label(ThreadRole? role)
    {
      // Null gives an empty label, but an unlisted non-null value throws, unlike Icon and
      // RoleColor, which fall back.
      return role switch
      {
        ThreadRole.Plant => "Plant",
        ThreadRole.Reveal => "Reveal",
        ThreadRole.Misdirect => "Misdirect",
        ThreadRole.Payoff => "Payoff",
        null => string.Empty,
        _ => throw new ArgumentOutOfRangeException(nameof(role), role, "Unhandled ThreadRole value.")
      };
    }

    public static string Icon(ThreadRole? role)
    {
      // Null and every unlisted value share the dashed-circle icon, so a missing role still draws
      // an icon.
      return role switch
      {
        ThreadRole.Plant => "flag",
        ThreadRole.Reveal => "eye",
        ThreadRole.Misdirect => "eye-slash",
        ThreadRole.Payoff => "check-circle",
        _ => "circle-dashed"
      };
    }

    public static Color RoleColor(ThreadRole? role)
    {
      // Null and unlisted values fall back to the neutral palette colour.
      return role switch
      {
        ThreadRole.Plant => AnalyticsPalette.RolePlant(),
        ThreadRole.Reveal => AnalyticsPalette.RoleReveal(),
        ThreadRole.Misdirect => AnalyticsPalette.RoleMisdirect(),
        ThreadRole.Payoff => AnalyticsPalette.RolePayoff(),
        _ => AnalyticsPalette.Neutral()
      };
    }

    public static string SourceBadgeLabel(ThreadEventSource source)
    {
      // Both gets a combined label naming the two sources; any other unlisted value throws.
      return source switch
      {
        ThreadEventSource.Plan => "Plan",
        ThreadEventSource.Manuscript => "Manuscript",
        ThreadEventSource.Both => "Plan + Manuscript",
        _ => throw new ArgumentOutOfRangeException(nameof(source), source, "Unhandled ThreadEventSource value.")
      };
    }
  }
}
