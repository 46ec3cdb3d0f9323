/*
 * Private helper types for the beta-reading view model. FileStructureBuilder is a mutable tree
 * whose Build turns it into node view models. The other records are value-equal bundles: a
 * retention stop with its row, a group's retention curve with label and color, and a composite key
 * for review responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia.Media;
using Elvoro.Core.Analytics.Reading;
namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public partial class BetaReadingViewModel
{
    private sealed partial record FeedbackBucket;

    private sealed record FileStructureBuilder(
        string Title,
        string PositionText,
        bool IsFolder,
        int ResponseCount,
        ICommand? OpenCommand = null,
        bool IsMissing = false)
    {
        /// <summary>
        /// The caller fills Children before calling Build; Build walks this list recursively.
        /// </summary>
        public List<FileStructureBuilder> Children { get; } = new();

        /// <summary>
        /// Children are built bottom-up, and any built child whose ResponseCountInSubtree is zero
        /// or less is dropped. For example, a folder with children reporting 3 and 0 keeps only the
        /// first. The node itself is never filtered here.
        /// </summary>
        public BetaFileStructureNodeVm Build()
            => new(
                Title,
                PositionText,
                IsFolder,
                IsMissing,
                ResponseCount,
                Children
                    .Select(child => child.Build())
                    .Where(child => child.ResponseCountInSubtree > 0)
                    .ToList(),
                OpenCommand);
    }

    private readonly record struct RetentionStop : System.IEquatable<RetentionStop>
    {
        public RetentionStop(int PositionIndex, BetaRetentionStopRowVm Row)
        {
            this.PositionIndex = PositionIndex;
            this.Row = Row;
        }

        public int PositionIndex { get; init; }
        public BetaRetentionStopRowVm Row { get; init; }

        public void Deconstruct(out int PositionIndex, out BetaRetentionStopRowVm Row)
        {
            PositionIndex = this.PositionIndex;
            Row = this.Row;
        }
    }

    private sealed record RetentionGroupCurve(
        Guid GroupId,
        string Label,
        Color Color,
        ReadingRetentionCurve Curve);

    /// <summary>
    /// Record-struct equality compares all three members, with LevelKey compared ordinally and
    /// case-sensitively. This lets the struct act as a composite dictionary key.
    /// </summary>
    private readonly record struct ReviewResponseKey : System.IEquatable<ReviewResponseKey>
    {
        public ReviewResponseKey(Guid TimelineId, string LevelKey, Guid TargetId)
        {
            this.TimelineId = TimelineId;
            this.LevelKey = LevelKey;
            this.TargetId = TargetId;
        }

        public Guid TimelineId { get; init; }
        public string LevelKey { get; init; }
        public Guid TargetId { get; init; }

        public void Deconstruct(out Guid TimelineId, out string LevelKey, out Guid TargetId)
        {
            TimelineId = this.TimelineId;
            LevelKey = this.LevelKey;
            TargetId = this.TargetId;
        }
    }
}
