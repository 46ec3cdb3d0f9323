using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Workspace.Timelines
{
    /// <summary>
    /// Builds the companion commands for card deletions: every timeline entry with a custom title
    /// that references a removed card is renamed to a null title.
    /// </summary>
    public static class TimelineReferenceScrub
    {
        /// <summary>Only entries that both carry a custom title and reference a removed card matter.</summary>
        public static IReadOnlyList<TimelineEntry> AffectedEntries(
            TimelineManager timelineManager,
            IReadOnlyCollection<FocusId> removedFocusIds)
        {
            ArgumentNullException.ThrowIfNull(timelineManager);
            ArgumentNullException.ThrowIfNull(removedFocusIds);

            // Nothing can match with no removed ids, so the entry scan is skipped.
            if (removedFocusIds.Count == 0)
                return [];

            // Reuses the caller's set when one is passed; otherwise copies into a set so each
            // lookup is constant time.
            HashSet<FocusId> targets = removedFocusIds as HashSet<FocusId> ?? [.. removedFocusIds];
            return timelineManager.Entries
                .Where(entry => !string.IsNullOrWhiteSpace(entry.CustomTitle))
                .Where(entry => entry.PickedChoiceFocusIds.Any(targets.Contains))
                .ToList();
        }

        /// <summary>
        /// Lazy: entries are read only when the sequence is enumerated, and each yielded command
        /// captures the current title for undo.
        /// </summary>
        public static IEnumerable<Command> BuildScrubCommands(
            TimelineManager timelineManager,
            IReadOnlyCollection<FocusId> removedFocusIds)
        {
            foreach (TimelineEntry entry in AffectedEntries(timelineManager, removedFocusIds))
                yield return new RenameTimelineCommand(() => timelineManager, entry.Id, entry.CustomTitle!, null);
        }
    }
}
