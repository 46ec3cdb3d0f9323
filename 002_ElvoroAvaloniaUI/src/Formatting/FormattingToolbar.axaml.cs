using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.VisualCore;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.Formatting;

/// <summary>
/// The application-owned formatting toolbar the <i>embedder</i> docks anywhere — toolbar and editor
/// are independent. It stays coherent for whichever editor it targets via <see cref="Target"/>.
/// It offers paragraph styles, screenplay blocks, lists, paragraph alignment, text colour and highlight.
/// Entries degrade gracefully when no editor is targeted (commands do nothing).
/// All commands route to <see cref="TextEditor"/>.
/// </summary>
public partial class FormattingToolbar : UserControl
{
    private static readonly Microsoft.Extensions.Logging.ILogger<FormattingToolbar> Log = AppLogging.CreateLoggerSafe<FormattingToolbar>();

    // Screenplay blocks — one handler per kind (like Scene Break), each routed through the style menu.
    private void OnSceneBreakClick(object? sender, RoutedEventArgs e) =>
        ApplyStyle(editor => editor.SetParagraphFormat(FormatKind.SceneBreak));
    private void OnSceneHeadingClick(object? sender, RoutedEventArgs e) =>
        ApplyStyle(editor => editor.SetParagraphFormat(FormatKind.SceneHeading));
    private void OnScreenActionClick(object? sender, RoutedEventArgs e) =>
        ApplyStyle(editor => editor.SetParagraphFormat(FormatKind.ScreenAction));
    private void OnCharacterClick(object? sender, RoutedEventArgs e) =>
        ApplyStyle(editor => editor.SetParagraphFormat(FormatKind.Character));
    private void OnDialogueClick(object? sender, RoutedEventArgs e) =>
        ApplyStyle(editor => editor.SetParagraphFormat(FormatKind.Dialogue));
    private void OnParentheticalClick(object? sender, RoutedEventArgs e) =>
        ApplyStyle(editor => editor.SetParagraphFormat(FormatKind.Parenthetical));
    private void OnTransitionClick(object? sender, RoutedEventArgs e) =>
        ApplyStyle(editor => editor.SetParagraphFormat(FormatKind.Transition));

    // List split affordance: the main face is a TOGGLE that applies the last-chosen kind; the chevron
    // flyout picks the kind and re-arms the face.
    private void OnListApplyClick(object? sender, RoutedEventArgs e)
    {
        // The face button reuses whichever list kind the flyout set last.
        Apply(editor => editor.SetList(_lastListKind));
    }

    // Flyout kind picks RE-ARM the face + glyph; then apply as the toggle.
    private void OnBulletClick(object? sender, RoutedEventArgs e) => ApplyListKind(FormatKind.Bullet);
    private void OnNumberedClick(object? sender, RoutedEventArgs e) => ApplyListKind(FormatKind.Numbered);

    private void ApplyListKind(FormatKind kind)
    {
        // The kind is stored before applying so the face button toggles this kind from now on,
        // even when no editor is attached.
        _lastListKind = kind;
        RefreshListGlyph();
        Apply(editor => editor.SetList(kind));
        ListMenuButton.Flyout?.Hide();
    }

    // Sync-programmatic: set-only, never invokes SetList.
    private void RefreshListGlyph()
    {
        bool bullet = _lastListKind == FormatKind.Bullet;
        // This only changes the glyph and tooltip and never calls SetList, so it can be called
        // while syncing without editing the document.
        ListButtonGlyph.Icon = bullet ? "list-bullets" : "list-numbers";
        ToolTip.SetTip(ListButton, bullet ? "Toggle bullet list" : "Toggle numbered list");
    }

    // Sticky paragraph alignment. Left = clear back to the default (SetAlignment null).
    private void OnAlignLeftClick(object? sender, RoutedEventArgs e) =>
        ApplyAlign(editor => editor.SetAlignment(null));
    private void OnAlignCenterClick(object? sender, RoutedEventArgs e) =>
        ApplyAlign(editor => editor.SetAlignment(FormatKind.AlignCenter));
    private void OnAlignRightClick(object? sender, RoutedEventArgs e) =>
        ApplyAlign(editor => editor.SetAlignment(FormatKind.AlignRight));
    private void OnAlignJustifyClick(object? sender, RoutedEventArgs e) =>
        ApplyAlign(editor => editor.SetAlignment(FormatKind.AlignJustify));

    // Paragraph-style kinds collapse to label+chevron, so their commands close the style menu
    // flyout after routing.
    private void ApplyStyle(Action<TextEditor> verb)
    {
        Apply(verb);
        StyleMenuButton.Flyout?.Hide();
    }

    // The alignment trigger pops the composed group in a HORIZONTAL flyout; any of the four posts
    // its verb and the flyout closes.
    private void ApplyAlign(Action<TextEditor> verb)
    {
        Apply(verb);
        AlignFlyoutButton.Flyout?.Hide();
    }

    private void Apply(Action<TextEditor> verb)
    {
        // Target is read once into a local so the null check and the call see the same editor;
        // with no editor every command does nothing.
        TextEditor? t = Target;
        if (t is not null) verb(t);
    }

    // The colour faces apply the kind's last-used colour; swatches carry their hex in Tag
    // (null = this kind's Remove swatch).
    private void OnTextColorApplyClick(object? sender, RoutedEventArgs e)
        => ApplyColor(FormatKind.TextColor, _colorMemory.LastUsed(FormatKind.TextColor));
    private void OnHighlightApplyClick(object? sender, RoutedEventArgs e)
        => ApplyColor(FormatKind.Highlight, _colorMemory.LastUsed(FormatKind.Highlight));

    // Flyout-open hook: capture the selection's CURRENT formatting into the kind's memory.
    private void OnTextColorPaletteOpened(object? sender, EventArgs e) => RememberCurrentColor(FormatKind.TextColor);
    private void OnHighlightPaletteOpened(object? sender, EventArgs e) => RememberCurrentColor(FormatKind.Highlight);

    private void RememberCurrentColor(FormatKind kind)
    {
        // A missing editor, no colour, or an unparsable value leaves the memory untouched.
        string? hex = Target?.CurrentInlineColor(kind);
        if (hex is null || !Color.TryParse(hex, out Color c)) return;
        // Normalizes to #RRGGBB and drops alpha, so "#80FF0000" is recorded as "#FF0000", and
        // equal colours written differently record the same value.
        string normalized = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        _colorMemory.RecordUse(kind, normalized);
    }

    private void OnTextColorSwatchClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        // A Tag that is not a string becomes null here, which has the same effect as the Remove
        // swatch.
        ApplyColor(FormatKind.TextColor, b.Tag as string);
        TextColorButton.ContextFlyout?.Hide();
    }

    private void OnHighlightSwatchClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        ApplyColor(FormatKind.Highlight, b.Tag as string);
        HighlightButton.ContextFlyout?.Hide();
    }

    // The picker trigger hides the swatch flyout FIRST (its flyout + dialog would otherwise fight).
    private async void OnTextColorCustomClick(object? sender, RoutedEventArgs e)
        => await PickCustomColorAsync(FormatKind.TextColor, TextColorButton, "Custom text color");

    private async void OnHighlightCustomClick(object? sender, RoutedEventArgs e)
        => await PickCustomColorAsync(FormatKind.Highlight, HighlightButton, "Custom highlight");

    // Resilience boundary for the modeless picker show: any refusal/failure logs and leaves the
    // apply state inert — no memory override, the caller restores focus.
    // Internal + delegate-injectable so the seam proofs exercise the NON-cancel paths.
    internal async Task<Color?> RunColorPickGuardedAsync(Func<Task<Color?>> showPicker)
    {
        try
        {
            // Any exception from showing the picker is logged by type name only and turns into a
            // null result, so the caller treats it the same as Cancel.
            return await showPicker();
        }
        catch (Exception ex)
        {
            Log.LogError("Custom colour pick failed ({ExceptionType})", ex.GetType().Name);
            Target?.StatusNotifications?.Warn(ColorPickFailedWarning);
            return null;
        }
    }

    private async Task PickCustomColorAsync(FormatKind kind, Button colorButton, string title)
    {
        // The swatch flyout is hidden before the dialog shows so the two don't contend for focus.
        colorButton.ContextFlyout?.Hide();
        TextEditor? target = Target;
        var capture = target?.CaptureInlineColorSelection(kind);
        if (capture is null) return;
        // The capture is taken before the dialog opens, so the colour lands on the selection as it
        // was at pick time, not wherever the caret moved while the picker was up.
        string? current = target!.CurrentInlineColor(kind);
        RememberCurrentColor(kind);
        // The selection's own colour wins, then the kind's last-used colour, and white when
        // neither parses.
        Color initial = Color.TryParse(current ?? _colorMemory.LastUsed(kind), out Color p) ? p : Colors.White;
        Color? picked = await RunColorPickGuardedAsync(()
            => ColorPickerDialog.ShowAsync(title, initial, TopLevel.GetTopLevel(this), null, true));
        if (picked is { } c)
        {
            string hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            // The apply can be refused when the captured selection no longer matches the document;
            // memory is recorded only on success, and a refusal warns instead.
            if (target!.TryApplyCapturedInlineColor(capture, hex))
                _colorMemory.RecordUse(kind, hex);
            else
                target.StatusNotifications?.Warn(StaleColorPickWarning);
        }
        // else: Cancel or a swallowed dispatch refusal — apply state already inert, nothing to undo.
        Dispatcher.UIThread.Post(target.FocusProse, DispatcherPriority.Background);
    }

    private void ApplyColor(FormatKind kind, string? hex)
    {
        Apply(editor => editor.SetInlineColor(kind, hex));
        // A null hex means the Remove swatch; that clears the colour but is never recorded as a
        // recent use.
        if (hex is not null) _colorMemory.RecordUse(kind, hex);
        // The preview is refreshed even with no editor attached, so the bars still show the
        // last-used colours.
        RefreshColorPreview();
    }

    // Underline-style preview bars: the selection's color (else the last-used one), transparent when none.
    private void RefreshColorPreview()
    {
        SetColorBar(TextColorSwatchBar, Target?.CurrentInlineColor(FormatKind.TextColor) ?? _colorMemory.LastUsed(FormatKind.TextColor));
        SetColorBar(HighlightSwatchBar, Target?.CurrentInlineColor(FormatKind.Highlight) ?? _colorMemory.LastUsed(FormatKind.Highlight));
    }

    private static void SetColorBar(Border bar, string? hex)
        => bar.Background = Color.TryParse(hex, out Color c) ? new SolidColorBrush(c, 1) : Brushes.Transparent;

    // Session-scoped recent rows.
    private void RebuildRecentRows()
    {
        // This guards the case where the named parts are not loaded yet; only the text colour row
        // is checked, so the highlight row is assumed to load with it.
        if (TextColorRecentRow is null) return;
        FillRecentRow(TextColorRecentRow, FormatKind.TextColor, OnTextColorSwatchClick);
        FillRecentRow(HighlightRecentRow, FormatKind.Highlight, OnHighlightSwatchClick);
    }

    private void FillRecentRow(Panel row, FormatKind kind, EventHandler<RoutedEventArgs> onClick)
    {
        // Old chips are cleared first so the row holds exactly the current recent list, in the
        // order memory returns it.
        row.Children.Clear();
        foreach (string hex in _colorMemory.Recent(kind))
        {
            var chip = new Button
            {
                Focusable = false, Tag = hex, Content = new ColorSwatch { ColorHex = hex, Size = 18 },
                [ToolTip.TipProperty] = hex,
            };
            chip.Classes.Add("swatch-chip");
            // Each chip reuses the swatch handler, which reads the hex from Tag, so recent chips
            // behave exactly like palette swatches.
            chip.Click += onClick;
            row.Children.Add(chip);
        }
    }
}
