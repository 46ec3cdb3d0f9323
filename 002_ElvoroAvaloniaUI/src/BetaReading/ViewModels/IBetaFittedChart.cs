namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// A Beta Reading line chart that the "fit to page" action sets: its horizontal stretch, whether that stretch
/// was set by hand, and the record of the stretch the last fit settled on.
/// </summary>
public interface IBetaFittedChart
{
    double XStretch { get; set; }

    bool HasManualXStretch { get; }

    void MarkFitted(double fittedXStretch);
}
