using Avalonia.Media;

using Elvoro.AppDomain.BetaReading;
using Elvoro.AvaloniaUI.Shared.Media;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>The pill a remark carries once the author has dispositioned it — the shared label and themed brush. A remark with no
/// disposition has no label.
/// </summary>
public static class BetaFeedbackDispositionDisplay
{
	/// <summary>Label - the pill text, or empty for no disposition.</summary>
	public static string Label(BetaFeedbackDisposition disposition) => disposition switch
	{
		BetaFeedbackDisposition.ToDo         => "To do",
		BetaFeedbackDisposition.Considering  => "Considering",
		BetaFeedbackDisposition.Done         => "Done",
		BetaFeedbackDisposition.Declined     => "Declined",
		_                                    => string.Empty,
	};

	/// <summary>Brush - the pill fill, resolved from the disposition's themed brush resource.</summary>
	public static IBrush? Brush(BetaFeedbackDisposition disposition) => ThemeBrush.Resolve(disposition switch
	{
		BetaFeedbackDisposition.ToDo        => "SystemFillColorCautionBrush",
		BetaFeedbackDisposition.Considering => "AccentTextFillColorPrimaryBrush",
		BetaFeedbackDisposition.Done        => "SystemFillColorSuccessBrush",
		BetaFeedbackDisposition.Declined    => "SystemFillColorCriticalBrush",
		_                                   => "TextFillColorSecondaryBrush",
	});
}
