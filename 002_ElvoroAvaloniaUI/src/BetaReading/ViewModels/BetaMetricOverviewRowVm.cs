/*
 * One metric's display row; its tooltip joins the title, average, scale and response texts.
 */
namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public sealed record BetaMetricOverviewRowVm(
    string Title,
    string AverageText,
    string ResponsesText,
    double Fill,
    string ScaleText)
{
    public string Tooltip =>
        $"{Title} · {AverageText} average on a {ScaleText} scale · {ResponsesText}";
}
