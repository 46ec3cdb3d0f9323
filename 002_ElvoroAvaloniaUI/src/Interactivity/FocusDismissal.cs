using System;
using AvaloniaEdit.Editing;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.Formatting;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Text.Editor;

namespace Elvoro.AvaloniaUI.Interactivity;

/// <summary>
/// Keeps "a keystroke always reaches the app-level shortcut bindings" true. The two halves, click-away and Esc, are independent.
/// </summary>
/// <remarks>
/// Which handler reacts to Esc is decided by focus, because KeyDown is routed from the focused element. 
/// So while a text input holds focus, Esc first clears that focus back to the window; RunEscCascade's own text-input guard keeps a deliberate Esc from dismissing anything.
/// </remarks>
public static class FocusDismissal
{
    public static void AttachClickAway(Window window)
    {
        // The window must be focusable so that window.Focus() can take focus from a text input.
        window.Focusable = true;

        // Tunnel with handledEventsToo sees the press even when a child marks it handled.
        window.AddHandler<PointerPressedEventArgs>(
            InputElement.PointerPressedEvent,
            (_, e) => OnPointerPressed(window, e),
            RoutingStrategies.Tunnel,
            handledEventsToo: true);

        // Esc bubbles up from the focused element; a text input that has not handled it hands focus back to the window here.
        window.AddHandler<KeyEventArgs>(
            InputElement.KeyDownEvent,
            (_, e) => OnKeyDown(window, e),
            RoutingStrategies.Bubble,
            handledEventsToo: false);
    }

    /// <summary>
    /// The focus decision, public so every Esc path asks the same question.
    ///
    /// Keeping one definition of "a text input owns the keyboard" means the Esc paths cannot quietly disagree about when the app-level bindings get to fire.
    /// </summary>
    public static bool IsTextInputFocused(TopLevel top)
        => IsTextInput(top.FocusManager?.GetFocusedElement());

    /// <summary>
    /// The shared Esc cascade: Esc dismisses the innermost transient layer first; in a text entry it is reserved and never dismisses or cancels.
    /// </summary>
    public static bool RunEscCascade(TopLevel top, bool isEditorOpen, Action dismissEditor, bool isPeekOpen, Action dismissPeek)
    {
        // A focused text input claims Esc, so false lets the caller leave it unhandled.
        if (IsTextInputFocused(top))
        {
            return false;
        }
        // The editor is the inner layer and closes before the peek.
        if (isEditorOpen)
        {
            dismissEditor();
            return true;
        }
        if (isPeekOpen)
        {
            dismissPeek();
            return true;
        }
        return false;
    }

    // AutoCompleteBox and AvaloniaEdit's TextArea are listed because typing lands in them too,
    // so a bare TextBox check would report "no text input" mid-sentence.
    private static bool IsTextInput(IInputElement? focused)
        => focused is TextBox or AutoCompleteBox or TextArea;

    private static void OnPointerPressed(Window window, PointerPressedEventArgs e)
    {
        var focused = window.FocusManager?.GetFocusedElement();
        if (!IsTextInput(focused))
        {
            return;
        }

        // A press anywhere inside the editor that holds focus keeps that focus.
        var host = VisualTreeSearch.FindAncestor<TextEditor>(focused, null) ?? focused as Visual;
        if (host is not null
            && VisualTreeSearch.AncestorMatches(e.Source, v => ReferenceEquals(v, host)))
        {
            return;
        }

        // Keep focus on the editor when the user clicks the formatting toolbar or the scene colour palette,
        // so their commands still aim at the last editor.
        if (VisualTreeSearch.AncestorMatches(e.Source,
                v => v is FormattingToolbar or SceneColorPaletteRibbonGroup))
        {
            // For one dispatcher turn the window cannot take focus, so the click cannot pull focus
            // off the editor; the posted reset restores it.
            window.Focusable = false;
            Dispatcher.UIThread.Post(() => window.Focusable = true);
            return;
        }

        // Scrolling a text input by its scroll bar or thumb is not a click away from it.
        if (VisualTreeSearch.AncestorMatches(e.Source,
                v => v is ScrollBar or Thumb))
        {
            return;
        }

        // PointerPressed runs in the tunnel, before the click lands: clearing focus synchronously here
        // would move focus before the click has been handled. Posting lands after the click finishes, 
        // and the guard leaves it alone when the click already settled focus on something else.
        Dispatcher.UIThread.Post(() =>
        {
            var nowFocused = window.FocusManager?.GetFocusedElement();
            // Focus returns to the window only if the click left it unchanged or empty; if the
            // click moved focus elsewhere, it stays.
            if (nowFocused is null || ReferenceEquals(nowFocused, focused))
            {
                window.Focus();
            }
        });
    }

    private static void OnKeyDown(Window window, KeyEventArgs e)
    {
        // Only Esc: other keys have real jobs (indent, focus traversal) that must keep working inside a text entry.
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Outside a text input, Esc stays unhandled and flows on to the app-level bindings and
        // RunEscCascade.
        if (!IsTextInputFocused(window))
        {
            return;
        }

        window.Focus();

        // Focus has moved by now, so this Esc is fully dealt with.
        e.Handled = true;
    }
}
