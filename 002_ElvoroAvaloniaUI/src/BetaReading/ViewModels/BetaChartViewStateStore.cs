using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// Keeps one <see cref="BetaChartViewState"/> per chart and scope signature, so a chart rebuilt over the same
/// data takes back its zoom, legend and layer choices, while a chart over other data starts afresh.
/// </summary>
public sealed class BetaChartViewStateStore
{
    private readonly Dictionary<(string ChartKey, string ScopeSignature), BetaChartViewState> _states = [];

    /// <summary>
    /// The state kept for this chart and scope, made on first request.
    /// </summary>
    public BetaChartViewState For(string chartKey, string scopeSignature)
    {
        var key = (chartKey, scopeSignature);
        if (!_states.TryGetValue(key, out var state))
        {
            state = new BetaChartViewState();
            _states[key] = state;
        }
        return state;
    }
}
