using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;
using Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.Analytics.Views.Floating;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.BetaReading.Views;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Composition;

/// <summary>
/// The composition root's view factory: it constructs every Elvoro window that needs DI
/// and framework state, and tracks the Tag Peek windows it floats.
/// </summary>
public sealed class WindowFactory : IWindowFactory
{
    /// <summary>The device-local settings handed to the windows this factory builds.</summary>
    private readonly ISettingsService _settings;
    private readonly IMutationEvents  _mutationEvents;
    private readonly HashSet<FloatingTagPeekWindow>                       _tagPeekWindows       = new();
    private readonly Dictionary<FloatingTagPeekWindow, TagPeekSession>    _tagPeekWindowSessions = new();

    /// <summary>Initializes a new instance of the <see cref="WindowFactory"/> class.</summary>
    public WindowFactory(
        ISettingsService settings,
        IMutationEvents  mutationEvents)
    {
        _settings       = settings ?? throw new ArgumentNullException(nameof(settings));
        _mutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
    }

    /// <summary>
    /// Builds a floating Tag Peek window at the global <paramref name="tagId"/>. <paramref name="session"/>
    /// owns the shared back stack and the Library handoff; <paramref name="primary"/> drives it.
    /// </summary>
    public FloatingTagPeekWindow CreateTagPeekWindow(
        TagId                   tagId,
        LibraryViewModel             library,
        TagPeekSession          session,
        Window?                 owner,
        PixelPoint?             position = null,
        double                  width    = 0,
        double                  height   = 0,
        bool                    primary  = true,
        ICollection<Window>?    track    = null)
    {
        // An open Tag Peek that already sits at this tag is brought forward instead of duplicated.
        foreach (FloatingTagPeekWindow open in _tagPeekWindows)
        {
            // Matching on the tag the window currently shows, not the one it opened at, so a
            // window that navigated away no longer claims its starting tag.
            if (open.CurrentTagId == tagId)
            {
                open.Activate();
                return open;
            }
        }

        // This session already has a window: navigate it to the tag instead of opening a second one.
        foreach (FloatingTagPeekWindow open in _tagPeekWindows)
        {
            // Sessions are compared by reference; a window whose session entry is missing never
            // matches here and a new window opens.
            if (_tagPeekWindowSessions.TryGetValue(open, out TagPeekSession? openSession) &&
                ReferenceEquals(openSession, session))
            {
                open.NavigateToTag(tagId);
                // A hidden window is navigated but left hidden, since activating it would target a
                // window the user cannot see.
                if (open.IsVisible)
                {
                    open.Activate();
                }

                return open;
            }
        }

        // The primary Tag Peek hands its history up on every close; a secondary's history is its
        // own, and the session keeps the adopted one — so closing this window never disturbs it.
        var host = new TagPeekWindowHost(
            tagId,
            library,
            primary ? session.ExportHistory() : null,
            session.RequestOpenInLibrary,
            session.RequestOpenScene);

        // Services are injected before Initialize so the host and callbacks land on a window that
        // already has settings, theme and renderer.
        var window = new FloatingTagPeekWindow();
        window.InitializeServices(_settings, _mutationEvents, library.ThemeService, library.AmbientRenderer);
        // Only the primary window gets the history adoption on close, the dock-move callback and
        // the slot; a secondary passes null for all three.
        window.Initialize(
            host,
            primary ? (() => session.AdoptHistory(host.ExportHistory())) : null,
            primary ? (side => session.Slot.MoveTo(DockedEditorPanel.TagPeek, side)) : null,
            primary ? session.Slot : null);

        // Width and height are applied only with an explicit position; without one the window
        // keeps its default size and startup location.
        if (position is { } p)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Position = p;
            if (width  > 0) window.Width  = width;
            if (height > 0) window.Height = height;
        }

        // Both tables are filled together and emptied together on close, so a window is in the
        // session map exactly when it is in the set.
        _tagPeekWindows.Add(window);
        _tagPeekWindowSessions[window] = session;
        // The Closed handler removes the window before the first loop can iterate the set again,
        // keeping closed windows out of the duplicate check.
        window.Closed += (_, _) =>
        {
            _tagPeekWindows.Remove(window);
            _tagPeekWindowSessions.Remove(window);
        };

        if (track is not null)
        {
            track.Add(window);
            // The caller's collection is trimmed on close too, so it never holds a window this
            // factory already dropped.
            window.Closed += (_, _) => track.Remove(window);
        }

        if (owner is not null)
            window.Show(owner);
        else
            window.Show();

        return window;
    }

    /// <summary>Closes every open Tag Peek window.</summary>
    internal void CloseTagPeekWindows()
    {
        // Iterating a copy, because each Close raises Closed, whose handler removes the window
        // from the set being walked.
        foreach (FloatingTagPeekWindow window in new List<FloatingTagPeekWindow>(_tagPeekWindows))
            window.Close();
        // Clearing after the loop covers any window whose Closed handler did not run during Close.
        _tagPeekWindows.Clear();
        _tagPeekWindowSessions.Clear();
    }

    /// <summary>
    /// Builds a Writer window bound to <paramref name="pane"/>. A restored geometry lands
    /// exactly where the last one closed. Otherwise the window opens at the working-area
    /// origin of the screen the <paramref name="launchSource"/> launcher lives on; when no
    /// screen resolves, the window keeps the window-manager placement it is given.
    /// </summary>
    public WriterWindow CreateWriterWindow(
        DraftPaneViewModel pane,
        IWriterService     writerService,
        bool               fullscreen,
        Window?            owner,
        Visual             launchSource,
        PixelPoint?        position = null,
        double             width    = 0,
        double             height   = 0)
    {
        var window = new WriterWindow();

        if (position is { } p)
        {
            // A remembered size narrower or shorter than the MinWidth/MinHeight floor would be
            // clamped by the Width/Height setter — lower the floor first.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Position = p;
            if (width  > 0)
            {
                // Lowering the floor only when needed keeps the default minimum for normal sizes;
                // a remembered width of 300 under a floor of 400 sets the floor to 300 first.
                if (width < window.MinWidth)
                    window.MinWidth = width;

                window.Width = width;
            }

            if (height > 0)
            {
                if (height < window.MinHeight)
                    window.MinHeight = height;

                window.Height = height;
            }
        }
        else if (launchSource is not null &&
                 TopLevel.GetTopLevel(launchSource) is Window host &&
                 host.Screens?.ScreenFromWindow(host) is { } screen)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Position = screen.WorkingArea.Position;
        }

        // Initialize runs after placement so the window is set up with its final geometry before
        // Show.
        window.Initialize(pane, writerService, fullscreen);

        if (owner is not null)
            window.Show(owner);
        else
            window.Show();

        return window;
    }

    /// <summary>
    /// Builds the draggable Background Note Reference window — editable when the note's live
    /// editor can be claimed, read-only otherwise.
    /// </summary>
    public BackgroundNoteReferenceWindow CreateBackgroundNoteReferenceWindow(
        BackgroundNoteReferencePresentation presentation,
        IWriterService                         writerService,
        Action                                 dockBack,
        Window?                                owner,
        PixelPoint?                            position = null,
        double                                 width    = 0,
        double                                 height   = 0)
    {
        var window = new BackgroundNoteReferenceWindow();
        BackgroundNoteEditorViewModel? editor = writerService.BackgroundNotes?.OpenForEditing(presentation.Id);
        // The editable view needs both an editor and a successful claim; if another window already
        // holds the note's live editor, this one falls back to read-only.
        if (editor != null &&
            editor.Draft.WriterService.TryClaimLiveEditor(presentation.Id, window))
        {
            window.InitializeEditable(editor, presentation, dockBack);
        }
        else
        {
            window.Initialize(presentation, dockBack, writerService);
        }

        // Unlike the Writer window, size here is applied even without a position.
        if (width  > 0)
            window.Width  = width;
        if (height > 0)
            window.Height = height;

        if (position is { } p)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Position = p;
        }

        if (owner is not null)
            window.Show(owner);
        else
            window.Show();

        return window;
    }

    /// <summary>
    /// Builds the detached companion window hosting <paramref name="board"/>, with
    /// <paramref name="dockBack"/> returning it to the dock.
    /// </summary>
    public CompanionPanelWindow CreateCompanionPanelWindow(
        string        title,
        Control   board,
        Action        dockBack,
        Window?       owner,
        PixelPoint?   position = null,
        double        width    = 0,
        double        height   = 0,
        bool          minimalChrome = false)
    {
        var window = new CompanionPanelWindow();
        window.Initialize(title, board, dockBack, minimalChrome);

        if (width  > 0)
            window.Width  = width;
        if (height > 0)
            window.Height = height;

        // No Manual startup location is set here, so the given position may be overridden by the
        // window's default startup placement.
        if (position is { } p)
            window.Position = p;

        if (owner is not null)
            window.Show(owner);
        else
            window.Show();

        return window;
    }

    /// <summary>Builds the Beta Review window — one view of the shared Beta Reading model.</summary>
    public BetaReviewWindow CreateBetaReviewWindow(
        BetaReadingViewModel model,
        IThemeService        themeService,
        AmbientRenderer      ambientRenderer,
        Window?              owner)
    {
        var window = new BetaReviewWindow();
        // With no owner or no resolvable screen, the window keeps its default placement.
        if (owner?.Screens?.ScreenFromWindow(owner) is { } screen)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Position = screen.WorkingArea.Position;
        }

        // The factory passes itself so the Beta Review window can open further windows through it.
        window.Initialize(model, themeService, _settings, ambientRenderer, this);

        if (owner is not null)
            window.Show(owner);
        else
            window.Show();

        return window;
    }
}
