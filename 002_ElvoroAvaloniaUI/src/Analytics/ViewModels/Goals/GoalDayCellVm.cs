using System;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Goals;

/// <summary>One calendar day inside a <see cref="GoalHeatmapRowVm"/>.</summary>
public readonly record struct GoalDayCellVm(DateOnly Date, int Value, bool HasData, bool Met);
