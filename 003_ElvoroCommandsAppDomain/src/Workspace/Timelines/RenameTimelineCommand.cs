/*
 * Changes a timeline entry's title between two given values, where the target may be null. The
 * command stores both titles, so execute writes the new title and undo writes the old one back,
 * without reading the current title. The entry's existence is checked both during resolution
 * validation and before undo is prepared. An ordinal comparison of the two titles decides whether
 * there is any work to do.
 */
using System;
using System.Linq;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Timelines
{
    /// <summary>
    /// Renames a timeline entry. The shadow command mutates a cloned manager so
    /// admission never touches the truth before the real command commits.
    /// </summary>
    public sealed class RenameTimelineCommand : Command
    {
        private readonly Func<TimelineManager> _resolveTimelineManager;
        private readonly TimelineEntryId _id;
        private readonly string _fromTitle;
        /// <summary>
        /// May be null; the null is passed unchanged to `TimelineManager.Rename`.
        /// </summary>
        private readonly string? _toTitle;

        public RenameTimelineCommand(Func<TimelineManager> resolveTimelineManager, TimelineEntryId id, string fromTitle, string? toTitle)
        {
            _resolveTimelineManager = resolveTimelineManager;
            _id = id;
            _fromTitle = fromTitle;
            _toTitle = toTitle;
        }

        public override ChangeSet DescribeChanges() =>
            ChangeSet.Create(EntityKinds.Timeline, ChangeAspects.Metadata);

        protected override void ValidateResolution()
        {
            base.ValidateResolution();

            TimelineManager manager = _resolveTimelineManager();
            // The entry is matched by id; the title is not checked against `_fromTitle`.
            if (manager.Entries.FirstOrDefault(e => e.Id == _id) is null)
                throw new HighLevelValidateException("The timeline no longer exists.");
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "Intro" to "intro" counts as work,
        /// while identical titles do not.
        /// </summary>
        protected override bool HasWork() => !string.Equals(_fromTitle, _toTitle, StringComparison.Ordinal);

        protected override void PrepareUndo()
        {
            base.PrepareUndo();

            TimelineManager manager = _resolveTimelineManager();
            // Repeats the existence check before undo, because the entry may have been removed
            // since the command executed.
            if (manager.Entries.FirstOrDefault(e => e.Id == _id) is null)
                throw new HighLevelValidateException("The timeline no longer exists.");
        }

        protected override void DoExecute() => _resolveTimelineManager().Rename(_id, _toTitle);

        /// <summary>
        /// Restores the title captured at construction, not the title that was current at execute
        /// time.
        /// </summary>
        protected override void DoUndo() => _resolveTimelineManager().Rename(_id, _fromTitle);

        protected override Command CreateShadowCommand()
        {
            // The lambda returns this one clone each time, so the shadow's validation and
            // execution all operate on the same copy.
            TimelineManager cloned = _resolveTimelineManager().CloneShallow();
            return new RenameTimelineCommand(() => cloned, _id, _fromTitle, _toTitle);
        }
    }
}
