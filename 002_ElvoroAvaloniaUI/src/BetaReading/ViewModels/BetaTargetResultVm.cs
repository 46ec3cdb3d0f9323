/*
 * Wraps a feedback target descriptor for display, deriving title, position, coverage and tooltip
 * text and visibility flags from it on each access. Both commands are optional.
 */
using System.Windows.Input;
using Elvoro.AppDomain.BetaReading;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public sealed record BetaTargetResultVm(
    BetaFeedbackTargetDescriptor Descriptor,
    ICommand? OpenCommand = null,
    ICommand? OpenInLibraryCommand = null)
{
    public string Title => Descriptor.Title;

    public string PositionText => BetaTargetLabel.Position(Descriptor);

    public bool HasPositionText => PositionText.Length > 0;

    public string CoverageText => Descriptor.CoverageText;

    /// <summary>
    /// Coverage text is shown only when more than one scene is covered.
    /// </summary>
    public bool HasCoverageText => Descriptor.CoveredSceneCount > 1;

    public bool IsUnavailable => !Descriptor.IsAvailable;

    /// <summary>
    /// Unavailable targets show the descriptor's availability explanation instead of the full
    /// label.
    /// </summary>
    public string Tooltip =>
        Descriptor.IsAvailable
            ? BetaTargetLabel.Full(Descriptor)
            : Descriptor.AvailabilityTooltip;

    public bool HasOpenCommand => OpenCommand is not null;
}
