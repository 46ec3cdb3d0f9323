using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.Analytics.Views.TagPeek;
using Elvoro.AvaloniaUI.FocusReading;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;
using Elvoro.AvaloniaUI.TagReading;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Settings;

namespace Elvoro.AvaloniaUI.Analytics.Views.Floating;

public partial class FloatingTagPeekWindow : FloatingEditorWindowBase
{
    private TagPeekWindowHost _host;
    private Guid? _claimedTagId;
    private bool _bodyEditable;
    private bool _currentTagWasLive;
    private ShellShortcutGestures _gestures;
    private bool _fullscreen;
    private AtmosphereController _atmosphere;
    private Elvoro.AvaloniaUI.Library.Views.Editors.TagEditorView _editorView;

    /// <summary>
    /// Resolves story links through the host and routes scene navigation requests to it.
    /// </summary>
    public FloatingTagPeekWindow()
    {
        InitializeComponent();
        // The lambda reads _host lazily because the host is only assigned later in Initialize.
        StoryLinkNavigationInterceptor.Attach(this, () => _host);
        AddHandler(EditorNavigation.NavigationRequestedEvent, OnSceneNavigationRequested);
        // Tunnel routing sees keys before focused children can mark them handled, so Esc and
        // undo/redo reach this window first.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        PartTitleBar.EntitySwitchRequested += OnTitleBarSwitchRequested;
        PartExitButton.Click += (_, _) => Close();
    }

    /// <summary>
    /// Wires the host once the surface exists. The body is bound in code (never XAML) because
    /// its content is permission-routed: live tags get a composed editor (owner-claimed, like
    /// the full window editor); reference tags get a plain preview host.
    /// </summary>
    public void Initialize(
        TagPeekWindowHost host,
        Action onDock = null,
        Action<DockSide> onDockToSide = null,
        DockedEditorSlot slot = null,
        bool fullscreen = false)
    {
        _host = host;
        DataContext = host;
        PartTitleBar.PreviousCommand = host.GoBackCommand;
        PartTitleBar.NextCommand = host.GoForwardCommand;

        // Docking is offered only while the slot has no tag peek docked; with no slot,
        // availability is not restricted.
        var redock = EnableRedock(DockButton, onDock, slot == null ? null : () => !slot.IsTagPeekDocked, "Another tag peek is already docked");
        if (redock != null)
        {
            if (slot != null)
            {
                redock.WatchAvailability(slot, nameof(DockedEditorSlot.IsTagPeekDocked));
            }

            if (onDockToSide != null)
            {
                redock.EnableEdgeDocking(onDockToSide);
            }
        }

        host.PropertyChanged += OnHostPropertyChanged;
        _fullscreen = fullscreen;
        _atmosphere = new AtmosphereController(
            PartChrome,
            PartSurface,
            ThemeService,
            Settings,
            ShellAmbientRenderer,
            onFocusModeChanged: null,
            onChromeHiddenWhileFocused: () => Focus(NavigationMethod.Unspecified),
            additionalFadeTargets: null);
        // Appearance is seeded before entering presentation so the first frame already shows the
        // chosen theme.
        _atmosphere.SeedAppearance();
        _atmosphere.EnterPresentation(_fullscreen);
        _atmosphere.WirePopupTracking();
        ConfigurePresentation();
        UpdateBody();

        // Gestures are read from current settings and refreshed on every settings change, so
        // rebinding undo/redo applies without reopening.
        _gestures = new ShellShortcutGestures(Settings.Current);
        Settings.Changed += OnGestureSettingsChanged;
    }

    /// <summary>
    /// Tag peek is a reading/writing surface. It can take over the OS presentation without
    /// becoming a separate reading mode or shell theme overlay.
    /// </summary>
    private void ConfigurePresentation()
    {
        Redock?.SetFullscreenPresentation(_fullscreen);
        if (!_fullscreen)
        {
            return;
        }

        // Non-fullscreen windows keep whatever WindowState they already have; fullscreen is only
        // ever entered here, never left.
        WindowState = WindowState.FullScreen;
    }

    public void EnterFullscreenPresentation()
    {
        _fullscreen = true;
        _atmosphere?.EnterPresentation(_fullscreen);
        ConfigurePresentation();
    }

    private void OnTitleBarSwitchRequested(object sender, EntitySwitchRequestedEventArgs e)
    {
        if (e.Entity is TagPeekChoice choice)
        {
            NavigateToTag(choice.Id);
        }
    }

    private void OnSceneNavigationRequested(object sender, EditorNavigationRequestedEventArgs e)
    {
        if (e.SceneId is not { } sceneId || _host == null)
        {
            return;
        }

        // The scene-opening policy stays with the host.
        _host.RequestOpenScene(new SceneId(sceneId));
        e.Handled = true;
    }

    /// <summary>
    /// Gesture undo/redo apply to a live peeked body's own history.
    /// Reference peeks have no undo stack; the commands simply never run.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // While a text input has focus, keys belong to it, Esc included.
        if (FocusDismissal.IsTextInputFocused(this))
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }

        // Undo and redo only run for a claimed live body; reference previews have no history to
        // act on.
        if (!_bodyEditable)
        {
            return;
        }

        var current = _host?.Current;
        if (current == null || _gestures == null)
        {
            return;
        }

        if (_gestures.Undo.Matches(e))
        {
            current.UndoCommand.Execute(null);
            e.Handled = true;
        }
        else if (_gestures.Redo.Matches(e))
        {
            current.RedoCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnGestureSettingsChanged(UserSettings settings)
    {
        _gestures?.Refresh(settings);
    }

    /// <summary>The peeked tag.</summary>
    internal TagId? CurrentTagId => _host?.CurrentTagId;

    /// <summary>Cross-tag navigation from legible tag links — in place, never a new window.</summary>
    internal void NavigateToTag(TagId tagId)
    {
        _host?.GoToTag(tagId);
    }

    private void OnHostPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TagPeekWindowHost.Current))
        {
            UpdateBody();
        }
    }

    /// <summary>
    /// Live tags get an editor over the same resolved entity the open flow pinned, claiming the
    /// live-editor lease per tag. Reference tags show the body rendered through the shared
    /// preview. Title editing follows whichever body mode is live.
    /// </summary>
    private void UpdateBody()
    {
        var editor = _host?.Current;
        if (editor == null)
        {
            return;
        }

        var live = _host.CurrentTagIsLive;
        // Remembered so OnMutation can tell when the live/reference status flips while the peeked
        // tag stays the same.
        _currentTagWasLive = live;
        // A claim is held per tag: switching to a different tag, or the current tag turning
        // reference, returns the lease first so another window can take it.
        if (_claimedTagId is { } held && (held != editor.Id || !live))
        {
            _host.WriterService.ReleaseLiveEditor(held, this);
            _claimedTagId = null;
        }

        // Re-entering for the tag already claimed skips TryClaimLiveEditor, so a repeated Current
        // change never asks for a lease this window holds. A live tag whose lease is taken
        // elsewhere falls through to the read-only preview.
        var editable = live && (_claimedTagId == editor.Id || _host.WriterService.TryClaimLiveEditor(editor.Id, this));
        if (editable)
        {
            _claimedTagId = editor.Id;
        }

        _bodyEditable = editable;

        PartTitleBar.CanRename = editable && editor.CanRenameSubject;
        PartTitleBar.ApplyRenameCommand = editor.ApplyTitleCommand;
        // Two-way so a rename draft typed in the title bar lands on the current editor view model;
        // rebinding on each switch points it at the new tag.
        PartTitleBar.Bind(EditorTitleBar.RenameDraftProperty, new Avalonia.Data.Binding(nameof(TagEditorViewModel.TitleDraft)) { Source = editor, Mode = Avalonia.Data.BindingMode.TwoWay });

        if (editable)
        {
            if (_editorView == null)
            {
                _editorView = new Elvoro.AvaloniaUI.Library.Views.Editors.TagEditorView { ShowWindowButton = false, ShowIdentityName = false };
                _editorView.Panels.BodyMeasure = Settings.Current.TagBodyMeasure;
            }

            _editorView.DataContext = editor;
            PartTagBody.Content = _editorView;
            return;
        }

        // Previews are rebuilt on every non-editable switch; they keep no state worth reusing.
        var preview = new TagPreviewContentView();
        preview.Bind(DataContextProperty, new Avalonia.Data.Binding(nameof(TagEditorViewModel.Preview)) { Source = editor });
        PartTagBody.Content = preview;
    }

    /// <summary>
    /// A peek is live authoring: it re-projects when the owner mutates the peeked tag
    /// elsewhere, and a lost row (another window deleted it mid-peek) closes the surface
    /// rather than staying open on a vanished tag.
    /// </summary>
    protected override bool OnMutation()
    {
        // Nothing has been wired yet, so there is nothing to re-project; keep the window open.
        if (_host == null)
        {
            return true;
        }

        // False means the peeked row is gone; returning false lets the base close the window.
        if (!_host.Refresh())
        {
            return false;
        }

        // An edited reference tag can become live (or vice versa) without the peek moving.
        if (_currentTagWasLive != _host.CurrentTagIsLive)
        {
            UpdateBody();
        }

        return true;
    }

    protected override void OnFloatingWindowClosed(EventArgs e)
    {
        _atmosphere?.Dispose();
        if (_host != null)
        {
            // Only a window that ever showed the editor has a measure to persist; preview-only
            // sessions leave the setting untouched.
            var view = _editorView;
            if (view != null)
            {
                var settings = Settings.Current;
                // A drift of half a unit or less is ignored, so closing does not write settings
                // for rounding noise.
                if (Math.Abs(settings.TagBodyMeasure - view.Panels.BodyMeasure) > 0.5)
                {
                    settings.TagBodyMeasure = view.Panels.BodyMeasure;
                    Settings.Apply(settings);
                }
            }
        }

        Redock?.Dispose();
        if (_host != null)
        {
            // Unhooked so the host, which may outlive this window, does not keep it alive or call
            // UpdateBody after close.
            _host.PropertyChanged -= OnHostPropertyChanged;
        }

        Settings.Changed -= OnGestureSettingsChanged;
        base.OnFloatingWindowClosed(e);
    }
}
