namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

using System.Windows.Input;

using Avalonia.Media;

using Elvoro.Core.Analytics.Reading;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;

/// <summary>
/// One place where readers stopped. Target is where they last were and NextTitle the place they did
/// not reach.
/// </summary>
public sealed record BetaRetentionStopRowVm(
    BetaTargetResultVm Target,
    string NextTitle,
    string RetentionText,
    string LostText,
    ReadingRetentionBand Band)
{
    public string Title => Target.Title;

    // The segment marker's label: the place's name and its retention, on one
    // line.
    public string MarkerLabel => $"{Title} · {RetentionText}";

    public string PositionText => Target.PositionText;

    public bool HasPositionText => Target.HasPositionText;

    public string CoverageText => Target.CoverageText;

    public bool HasCoverageText => Target.HasCoverageText;

    public ICommand? OpenCommand => Target.OpenCommand;

    public bool HasOpenCommand => OpenCommand is not null;

    public bool IsUnavailable => Target.IsUnavailable;

    public string Tooltip
    {
        get
        {
            // Position text is left out when absent, so the tooltip never shows an empty
            // separator.
            var location = HasPositionText
                ? $"'{Title}' · {PositionText}"
                : $"'{Title}'";
            var coverage = HasCoverageText ? $" ({CoverageText})" : string.Empty;
            // E.g. "62% after 'Chapter 3' · Part 1 (8 of 10 scenes). 3 lost. The place they did
            // not reach is 'Chapter 4'."
            return $"{RetentionText} after {location}{coverage}. {LostText}. " +
                $"The place they did not reach is '{NextTitle}'.";
        }
    }

    public IBrush BandBrush => BetaRetentionBandDisplay.Brush(Band);

    public double BandTintOpacity => BetaRetentionBandDisplay.TintOpacity(Band);
}

/// <summary>
/// How a retention band is drawn: its brush, its tint opacity and its marker
/// colour. Brushes are resolved from the theme on each call.
/// </summary>
public static class BetaRetentionBandDisplay
{
    /// <summary>
    /// Slight and Notable share one brush and differ only in tint opacity; any other band, including
    /// Steady, gets the neutral brush.
    /// </summary>
    public static IBrush Brush(ReadingRetentionBand band) => band switch
    {
        ReadingRetentionBand.Slight or ReadingRetentionBand.Notable => ThemeBrush.Resolve("AnalyticsCautionBrush"),
        ReadingRetentionBand.Severe => ThemeBrush.Resolve("AnalyticsNegativeBrush"),
        _ => ThemeBrush.Resolve("AnalyticsNeutralBrush"),
    };

    // 0 for Steady rather than a transparent fill, so a caller can apply this
    // unconditionally instead of testing the band first.
    public static double TintOpacity(ReadingRetentionBand band) => band switch
    {
        ReadingRetentionBand.Slight => 0.07,
        ReadingRetentionBand.Notable => 0.12,
        ReadingRetentionBand.Severe => 0.18,
        _ => 0,
    };

    /// <summary>
    /// Mirrors Brush band for band, but from the palette as a colour rather than a themed brush.
    /// </summary>
    public static Color MarkerColor(ReadingRetentionBand band) => band switch
    {
        ReadingRetentionBand.Slight or ReadingRetentionBand.Notable => AnalyticsPalette.Caution(),
        ReadingRetentionBand.Severe => AnalyticsPalette.Negative(),
        _ => AnalyticsPalette.Neutral(),
    };
}
