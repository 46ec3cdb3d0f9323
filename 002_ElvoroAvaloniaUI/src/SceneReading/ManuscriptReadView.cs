using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Text;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.AvaloniaUI.Text.Rendering;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.SceneReading;

/// <summary>
/// A scene's manuscript for reading: the prose in a read-only <see cref="ProseEditor"/> with its formatting
/// runs, reader washes over it, and its tag and note references, which navigate when clicked.
/// </summary>
/// <remarks>
/// The text, runs and settings are given as separate properties; the read-only editor model is rebuilt from
/// them whenever one changes. Without settings there is no model, and the surface stays empty.
/// </remarks>
public sealed class ManuscriptReadView : UserControl
{
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<ManuscriptReadView, string?>(nameof(Text));

    public static readonly StyledProperty<IReadOnlyList<FormatRun>?> RunsProperty =
        AvaloniaProperty.Register<ManuscriptReadView, IReadOnlyList<FormatRun>?>(nameof(Runs));

    public static readonly StyledProperty<IReadOnlyList<AnnotationHoverSpan>?> AnnotationsProperty =
        AvaloniaProperty.Register<ManuscriptReadView, IReadOnlyList<AnnotationHoverSpan>?>(nameof(Annotations));

    public static readonly StyledProperty<IReadOnlyList<ProseWashSpan>?> WashesProperty =
        AvaloniaProperty.Register<ManuscriptReadView, IReadOnlyList<ProseWashSpan>?>(nameof(Washes));

    public static readonly StyledProperty<ISettingsService?> SettingsProperty =
        AvaloniaProperty.Register<ManuscriptReadView, ISettingsService?>(nameof(Settings));

    private readonly ProseEditor _editor;

    static ManuscriptReadView()
    {
        TextProperty.Changed.AddClassHandler<ManuscriptReadView>((view, _) => view.RebuildModel());
        RunsProperty.Changed.AddClassHandler<ManuscriptReadView>((view, _) => view.RebuildModel());
        SettingsProperty.Changed.AddClassHandler<ManuscriptReadView>((view, _) => view.RebuildModel());
        WashesProperty.Changed.AddClassHandler<ManuscriptReadView>((view, _) => view._editor.RedrawProse());
    }

    public ManuscriptReadView()
    {
        _editor = new ProseEditor { IsReadOnly = true };
        // The washes are read on every draw, so a new list shows on the next redraw.
        _editor.AddBackgroundRenderer(new ProseWashBackgroundRenderer(() => Washes ?? Array.Empty<ProseWashSpan>()));
        _editor.AddHandler(PointerReleasedEvent, OnEditorPointerReleased, handledEventsToo: true);
        Content = _editor;
    }

    /// <summary>The plain prose; the runs and annotations index into it.</summary>
    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public IReadOnlyList<FormatRun>? Runs
    {
        get => GetValue(RunsProperty);
        set => SetValue(RunsProperty, value);
    }

    /// <summary>Tag and note references over the prose; a click inside one navigates to it.</summary>
    public IReadOnlyList<AnnotationHoverSpan>? Annotations
    {
        get => GetValue(AnnotationsProperty);
        set => SetValue(AnnotationsProperty, value);
    }

    /// <summary>Coloured washes drawn behind the prose, such as readers' marks.</summary>
    public IReadOnlyList<ProseWashSpan>? Washes
    {
        get => GetValue(WashesProperty);
        set => SetValue(WashesProperty, value);
    }

    /// <summary>The display settings the prose is drawn with.</summary>
    public ISettingsService? Settings
    {
        get => GetValue(SettingsProperty);
        set => SetValue(SettingsProperty, value);
    }

    /// <summary>Scrolls the prose so the given character offset is in view; an offset past the end is clamped.</summary>
    public void ScrollToOffset(int offset) =>
        _editor.ScrollToOffset(Math.Clamp(offset, 0, _editor.TextLength));

    private void RebuildModel()
    {
        if (Settings is not { } settings)
        {
            _editor.DataContext = null;
            return;
        }
        // The text is captured once, so the model keeps showing it until the next rebuild.
        var text = Text ?? string.Empty;
        var formats = Elvoro.Core.Structures.Tracks.TrackFactory.NewIdentityStack<FormatSpan>();
        var sequence = 1;
        formats.AddRange(FormatSpanConverter.ToSpans(Runs ?? Array.Empty<FormatRun>())
            .Select(span => span.WithBirthSequence(sequence++))
            .ToList());
        var carrier = new PlainAnnotatedText(
            () => text,
            _ => throw new InvalidOperationException("The manuscript read view is read-only."),
            formats);
        _editor.DataContext = new ProseEditorViewModel(
            carrier,
            _ => throw new InvalidOperationException("The manuscript read view accepts no commands."),
            settings,
            TextEditorCapabilities.ReadOnlyManuscript);
    }

    private void OnEditorPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left
            || Annotations is not { Count: > 0 } annotations
            || _editor.OffsetFromPoint(e.GetPosition(_editor)) is not { } offset)
        {
            return;
        }
        // A click with a selection is a selection, not a jump.
        if (_editor.SelectionLength > 0)
        {
            return;
        }
        var hit = annotations.FirstOrDefault(annotation => offset >= annotation.Start && offset < annotation.Start + annotation.Length);
        if (hit?.TagId is { } tagId)
            EditorNavigation.RaiseTag(this, tagId);
        else if (hit?.NoteId is { } noteId)
            EditorNavigation.RaiseNote(this, noteId);
    }
}
