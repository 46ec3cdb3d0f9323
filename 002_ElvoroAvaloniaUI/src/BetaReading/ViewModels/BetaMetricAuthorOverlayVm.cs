/*
 * Immutable display data for the author-curve overlay on the metrics chart. The Has* flags treat
 * an empty string or list as absent, and Absent is a ready-made instance with the overlay neither
 * offered nor shown.
 */
namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public sealed record BetaMetricAuthorOverlayVm(
    bool IsOffered,
    bool IsShown,
    string ScaleNote,
    string OutOfRangeNote,
    IReadOnlyList<BetaMetricCurveLegendVm> Legend,
    string AgreementNote)
{
    private const string ToggleIntent = "Draws your scene metric values from the Library, over what your readers scored them.";

    public bool HasLegend => Legend.Count > 0;

    public bool HasAgreementNote => AgreementNote.Length > 0;

    public bool HasOutOfRangeNote => OutOfRangeNote.Length > 0;

    /// <summary>
    /// The scale note and its separating space are appended only when the note is non-empty, so the
    /// tooltip never ends in a stray space.
    /// </summary>
    public string ToggleTooltip => ScaleNote.Length > 0 ? ToggleIntent + " " + ScaleNote : ToggleIntent;

    public static BetaMetricAuthorOverlayVm Absent { get; } = new(
        false,
        false,
        string.Empty,
        string.Empty,
        Array.Empty<BetaMetricCurveLegendVm>(),
        string.Empty);
}
