/*
 * A page view model with a fixed key, title and subtitle that carries an optional group summary;
 * HasSummary tells the view whether one was supplied.
 */
namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public sealed class BetaKeyPointsPageVm : IBetaReadingPage
{
    public const string KeyPointsKey = "page:key-points";

    public BetaKeyPointsPageVm(BetaGroupSummaryVm? summary)
    {
        Summary = summary;
    }

    public string Key =>
        KeyPointsKey;

    public string Title =>
        "Key Points";

    public string Subtitle =>
        "Signals";

    public BetaGroupSummaryVm? Summary { get; }

    public bool HasSummary =>
        Summary is not null;
}
