using Avalonia;
using Avalonia.Controls;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.Analytics.Views.Floating;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.BetaReading.Views;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Composition;

/// <summary>
/// Constructs the floating tool windows a pane can spawn. The window project
/// (<c>Elvoro.AvaloniaUI.Windows</c>) implements this and the concrete window
/// classes reside there, so feature projects never reference windowing code —
/// the dependency direction stays one-way. Callers supply the
/// tool-specific state and the window's owner; the factory owns the rest.
/// </summary>
public interface IWindowFactory
{
    /// <summary>
    /// Constructs an unshown tag reader window. <paramref name="tagId"/>
    /// defaults the identity picker's search to this tag's name.
    /// <paramref name="primary"/> decides whether the window owns the
    /// session's open-pin service lifecycle and stops it when the window closes.
    /// <paramref name="position"/> and the sizes restore a previous session.
    /// </summary>
    FloatingTagPeekWindow CreateTagPeekWindow(
        TagId tagId,
        LibraryViewModel library,
        TagPeekSession session,
        Window owner,
        PixelPoint? position = null,
        double width = 0,
        double height = 0,
        bool primary = true,
        System.Collections.Generic.ICollection<Window>? track = null);

    /// <summary>
    /// Constructs an unshown writer window hosting <paramref name="pane"/>.
    /// <paramref name="fullscreen"/> selects immersive presentation from the
    /// first frame; <paramref name="position"/> and the sizes restore a
    /// previous session. <paramref name="launchSource"/> is the control the
    /// writer materializes from for the open action and the beat
    /// checkbox's acknowledgement ripple origin.
    /// </summary>
    WriterWindow CreateWriterWindow(
        DraftPaneViewModel pane,
        IWriterService writerService,
        bool fullscreen,
        Window owner,
        Avalonia.Visual? launchSource,
        PixelPoint? position = null,
        double width = 0,
        double height = 0);

    /// <summary>
    /// Constructs an unshown companion window for reference material.
    /// </summary>
    BackgroundNoteReferenceWindow CreateBackgroundNoteReferenceWindow(
        BackgroundNoteReferencePresentation presentation,
        IWriterService writerService,
        Action? dockBack,
        Window owner,
        PixelPoint? position = null,
        double width = 0,
        double height = 0);

    /// <summary>
    /// Constructs an unshown companion panel window hosting <paramref name="board"/>.
    /// <paramref name="minimalChrome"/> selects the compact window chrome.
    /// </summary>
    CompanionPanelWindow CreateCompanionPanelWindow(
        string title,
        Avalonia.Controls.Control board,
        Action? dockBack,
        Window owner,
        PixelPoint? position = null,
        double width = 0,
        double height = 0,
        bool minimalChrome = false);

    /// <summary>
    /// Constructs an unshown beta review window; the caller supplies the theme and ambient renderer
    /// it draws with.
    /// </summary>
    BetaReviewWindow CreateBetaReviewWindow(
        BetaReadingViewModel model,
        IThemeService themeService,
        AmbientRenderer ambientRenderer,
        Window owner);
}
