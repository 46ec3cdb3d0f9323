using Elvoro.AppDomain.Analysis;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Mvvm;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels;

/// <summary>
/// One pane on the Analytics tab's metrics dock — the dock's only seam. It extends <see cref="IMutationReconciler{Filter}"/>: <see cref="ChartPaneViewModelBase"/>'s public <c>Reconcile(AnalysisFilter)</c> envelope is the <see cref="IMutationReconciler{Filter}.Reconcile"/> slot, implemented once on the base for every canvas chart pane (the derived panes each supply only their own <c>OnReconcile</c>). The dock holds the panes typed to <see cref="Canvas.ICanvasPaneViewModel"/> and uses this seam for reconcile, activation, and disposal.
/// </summary>
public interface IAnalyticsPane : IMutationReconciler<AnalysisFilter>
{
    /// <summary>
    /// Whether this pane reconciles against the shared <see cref="AnalysisFilter"/>. Default true.
    /// </summary>
    bool UsesAnalysisFilter => true;

    /// <summary>
    /// Whether to run a seed-drained open's reconcile at activation time. Default false.
    /// </summary>
    bool RefreshOnActivation => false;

    /// <summary>
    /// Release anything a pane holds beyond its subscriptions. Default is a no-op.
    /// </summary>
    void Teardown()
    {
    }
}
