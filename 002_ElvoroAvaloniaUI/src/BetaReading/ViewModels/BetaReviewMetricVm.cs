using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// One metric the author asks the reviewer to score for a target, within the metric's limits; the score is
/// null until the reviewer gives one.
/// </summary>
public sealed partial class BetaReviewMetricVm : ObservableObject
{
    public BetaReviewMetricVm(Guid metricKeyId, string name, double minimum, double maximum, bool isRequired)
    {
        MetricKeyId = metricKeyId;
        Name = name ?? string.Empty;
        Minimum = minimum;
        Maximum = maximum;
        IsRequired = isRequired;
    }

    public Guid MetricKeyId { get; }

    public string Name { get; }

    public double Minimum { get; }

    public double Maximum { get; }

    /// <summary>A required metric left unscored is listed among the blanks before sending.</summary>
    public bool IsRequired { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasScore), nameof(Fill), nameof(ScoreText))]
    private double? _score;

    public bool HasScore => Score is not null;

    /// <summary>The score as a share of the metric's scale, from 0 at the minimum to 1 at the maximum; 0 unscored.</summary>
    public double Fill => Score is { } score && Maximum > Minimum
        ? Math.Clamp((score - Minimum) / (Maximum - Minimum), 0, 1)
        : 0;

    /// <summary>The score as the chip shows it, or empty while unscored.</summary>
    public string ScoreText => Score is { } score ? score.ToString("0.#") : string.Empty;

    /// <summary>Takes the score back, so the metric reads as not answered again.</summary>
    [RelayCommand]
    private void Clear() => Score = null;
}
