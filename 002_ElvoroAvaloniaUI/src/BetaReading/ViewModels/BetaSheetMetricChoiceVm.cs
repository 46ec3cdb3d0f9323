/*
 * Holds one metric's inclusion and required flags and keeps them consistent, so that a required
 * metric is always included. Each change to either flag calls the owner's callback, and a change
 * to one flag can cascade into the other.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public sealed partial class BetaSheetMetricChoiceVm : ObservableObject
{
    private readonly Action _onChanged;

    [ObservableProperty]
    private bool _isIncluded;

    [ObservableProperty]
    private bool _isRequired;

    public BetaSheetMetricChoiceVm(
        Guid metricKeyId,
        string name,
        double minimum,
        double maximum,
        bool isIncluded,
        bool isRequired,
        Action onChanged)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(onChanged);
        MetricKeyId = metricKeyId;
        Name = name;
        Minimum = minimum;
        Maximum = maximum;
        _isIncluded = isIncluded;
        _isRequired = isRequired;
        _onChanged = onChanged;
    }

    public Guid MetricKeyId { get; }
    public string Name { get; }
    public double Minimum { get; }
    public double Maximum { get; }
    /// <summary>
    /// For example, a minimum of 1 and a maximum of 10 give "1–10", and 0.5 prints as "0.5".
    /// </summary>
    public string ScaleText => $"{Minimum:0.#}–{Maximum:0.#}";

    /// <summary>
    /// Excluding a required metric also clears its required flag. That nested change runs
    /// OnIsRequiredChanged, so the callback fires twice for the one action.
    /// </summary>
    partial void OnIsIncludedChanged(bool value)
    {
        if (!value && IsRequired)
            IsRequired = false;
        _onChanged();
    }

    /// <summary>
    /// Requiring an excluded metric includes it as well. The callback then fires from both hooks.
    /// </summary>
    partial void OnIsRequiredChanged(bool value)
    {
        if (value && !IsIncluded)
            IsIncluded = true;
        _onChanged();
    }
}
