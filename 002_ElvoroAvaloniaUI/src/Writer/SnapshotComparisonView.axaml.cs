/*
 * Shows a line diff between a saved snapshot and the current draft, with the snapshot's text as
 * the older side. Initialize builds the presentation from the diff, writes the draft's typography
 * into the control's resources, then sets it as DataContext. The close button only raises
 * CloseRequested.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Elvoro.Core.Text;

namespace Elvoro.AvaloniaUI.Writer;

internal partial class SnapshotComparisonView : UserControl
{
    private const string ProseFontFamilyResource = "SnapshotComparisonProseFontFamily";
    private const string ProseFontSizeResource = "SnapshotComparisonProseFontSize";
    private const string ProseLineHeightResource = "SnapshotComparisonProseLineHeight";
    private const double ProseLineHeightMultiplier = 1.16;
    public const double RowWashOpacity = 0.1;
    public const double LegendSwatchOpacity = 0.55;
    public const double TokenWashOpacity = 0.18;

    public SnapshotComparisonView()
    {
        InitializeComponent();
        PartCloseButton.Click += (_, _) => CloseRequested?.Invoke();
    }

    /// <summary>
    /// Null before Initialize runs or when DataContext holds another type.
    /// </summary>
    internal SnapshotComparisonPresentation? Presentation => DataContext as SnapshotComparisonPresentation;

    internal event Action? CloseRequested;

    internal void Initialize(string currentTitle, string currentText, string snapshotTitle, string snapshotText, double draftFontSize, FontFamily draftFontFamily, double draftLineSpacing)
    {
        // Snapshot text is compared first and current text second, matching the title order passed
        // to the presentation.
        var presentation = new SnapshotComparisonPresentation(snapshotTitle, currentTitle, TextLineDiff.Compare(snapshotText, currentText));
        ApplyProseTypography(draftFontSize, draftFontFamily, draftLineSpacing);
        DataContext = presentation;
    }

    internal void ApplyProseTypography(double draftFontSize, FontFamily draftFontFamily, double draftLineSpacing)
    {
        Resources[ProseFontFamilyResource] = draftFontFamily;
        Resources[ProseFontSizeResource] = draftFontSize;
        // Line height scales with both font size and draft spacing, e.g. size 14 and spacing 1.5
        // give 14 × 1.16 × 1.5 = 24.36.
        Resources[ProseLineHeightResource] = draftFontSize * ProseLineHeightMultiplier * draftLineSpacing;
    }
}
