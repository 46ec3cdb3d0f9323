using System;
using Elvoro.AvaloniaUI.Shared.ViewModels;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>One storyline that readers answered against, offered on the cross-arc view's storyline ChooserPill.</summary>
public sealed record BetaCompareTimelineSliceChoice(
    Guid? StoryRouteId,
    string Label,
    string Description) : ILabeledChoice;
