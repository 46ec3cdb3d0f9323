using System;
using Elvoro.AvaloniaUI.Shared.ViewModels;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>One selectable metric, offered on the Compare toolbar's metric ChooserPill.</summary>
public sealed record BetaMetricChoice(Guid MetricKeyId, string Label, string Description) : ILabeledChoice;
