/*
 * Drives the scene editor's AvaloniaEdit surfaces in a shown headless window and checks what they
 * render. ShowScene builds a library, opens the editor for its first scene node, and returns both
 * the view model and the window. WriteInDraft switches to the Write page and types into the
 * visible draft editor. IsUnderlined reads that editor's visual line elements for text
 * decorations. After each step that changes state, Settle pumps the UI dispatcher so that
 * templates, bindings and rendering catch up before the assertions read the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.Views;
using Elvoro.Tests.Analytics;
using Xunit;

namespace Elvoro.Tests.Library;

/// <summary>
/// The scene editor's text surfaces as the App styles them: each AvaloniaEdit editor has its
/// template, the draft editor underlines misspelt words while spelling is on in the settings,
/// and the comment gesture on a selection opens the comment composer.
/// </summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class SceneEditorSurfaceTests
{
    [Fact]
    public Task TheSceneEditorsTextEditorsHaveTheirTemplateAndTextArea() => AnalyticsHeadless.Run(async () =>
    {
        var (scene, window) = ShowScene();
        // Templates are applied during layout, so the editors appear in the visual tree only after
        // the dispatcher has run.
        await Settle(window);

        // The Plan page's summary box, then the Write page's draft.
        var summary = VisibleEditors(window).First();
        Assert.NotNull(summary.Template);
        // Finding the TextArea among the visual descendants shows that the template really hosts
        // it, not only that the property is set.
        Assert.Contains(summary.TextArea, summary.GetVisualDescendants());
        // The summary holds the scene's own text, which shows the editor is bound to the scene's
        // data rather than left empty.
        Assert.Contains("Establish the ordinary world", summary.Text, StringComparison.Ordinal);
        // Switching to Write mode hides the Plan page, so the first visible editor after the
        // Settle is the draft.
        scene.ShowWriteMode = true;
        await Settle(window);
        var draft = VisibleEditors(window).First();
        Assert.NotNull(draft.Template);
        Assert.Contains(draft.TextArea, draft.GetVisualDescendants());
        window.Close();
    });

    [Fact]
    public Task TheDraftEditorUnderlinesAMisspeltWordAndNotACorrectOne() => AnalyticsHeadless.Run(async () =>
    {
        var (scene, window) = ShowScene();
        // Spelling is forced on, because the underline follows the settings and would otherwise
        // depend on whatever they hold.
        await WithSpelling(scene, true, async () =>
        {
            var draft = await WriteInDraft(window, scene, "She walkd to the harbour.");

            // 'walkd' is misspelt and 'harbour' is correct, so the second assertion catches an
            // underline laid over the whole line.
            Assert.True(IsUnderlined(draft, "walkd"));
            Assert.False(IsUnderlined(draft, "harbour"));
        });
        window.Close();
    });

    [Fact]
    public Task TurningSpellingOffInTheSettingsRemovesTheUnderline() => AnalyticsHeadless.Run(async () =>
    {
        var (scene, window) = ShowScene();
        await WithSpelling(scene, true, async () =>
        {
            var draft = await WriteInDraft(window, scene, "She walkd to the harbour.");
            // The calls are nested: the inner one restores the spelling-on copy, then the outer
            // one restores the original settings.
            await WithSpelling(scene, false, async () =>
            {
                // The draft must redraw after the settings change before its visual lines are read
                // again.
                await Settle(window);

                Assert.False(IsUnderlined(draft, "walkd"));
            });
        });
        window.Close();
    });

    [Fact]
    public Task TheCommentGestureOnASelectionOpensTheCommentFlyout() => AnalyticsHeadless.Run(async () =>
    {
        var (scene, window) = ShowScene();
        var draft = await WriteInDraft(window, scene, "Rain fell on the harbour.");
        // Selects the first four characters, 'Rain', because the comment gesture acts on a
        // selection.
        draft.Select(0, 4);
        var opened = new List<Popup>();
        // Records each popup that opens from now on; disposing the subscription at the end removes
        // the class handler.
        using var watch = Popup.IsOpenProperty.Changed.AddClassHandler<Popup>((popup, _) => { if (popup.IsOpen) opened.Add(popup); });

        // The key event is raised on the text area directly because the headless window takes no
        // keyboard focus; Ctrl+Alt+M is the gesture under test.
        draft.TextArea.RaiseEvent(new KeyEventArgs
        {
            RoutedEvent = InputElement.KeyDownEvent, Key = Key.M, KeyModifiers = KeyModifiers.Control | KeyModifiers.Alt,
        });
        await Settle(window);

        // Exactly one popup must open, and the composer inside it is recognised by its heading
        // text.
        var composer = Assert.Single(opened).Child!;
        Assert.Contains(composer.GetLogicalDescendants().OfType<TextBlock>(), block => block.Text == "Comment on the selection");
        window.Close();
    });

    /// <summary>
    /// Shows the library in a window large enough for the editor layout, then opens the first node
    /// whose runtime type is named SceneNodeViewModel; the cast fails if the active editor is not a
    /// scene editor.
    /// </summary>
    private static (SceneEditorViewModel Scene, Window Window) ShowScene()
    {
        var library = SceneJobsTests.NewLibrary();
        var window = new Window { Width = 1400, Height = 900, Content = new LibraryControl { DataContext = library } };
        window.Show();
        library.OpenEditorFor(LibraryJobsTests.AllNodes(library).First(node => node.GetType().Name == "SceneNodeViewModel"));
        return ((SceneEditorViewModel)library.ActiveEditor!, window);
    }

    /// <summary>Runs <paramref name="body"/> with spelling turned on or off in the settings, then puts them back.</summary>
    private static async Task WithSpelling(SceneEditorViewModel scene, bool enabled, Func<Task> body)
    {
        var settings = scene.Draft.Settings;
        // Two clones are taken: saved stays untouched for the restore, and changed carries the new
        // flag.
        var saved = settings.Current.Clone();
        var changed = saved.Clone();
        changed.SpellCheckEnabled = enabled;
        settings.Apply(changed);
        try
        {
            await body();
        }
        finally
        {
            // The restore sits in finally, so a failing assertion in the body still puts the
            // earlier settings back.
            settings.Apply(saved);
        }
    }

    /// <summary>
    /// Filtering on IsEffectivelyVisible makes First() return an editor on the page being shown
    /// rather than one on a hidden page.
    /// </summary>
    private static IEnumerable<AvaloniaEdit.TextEditor> VisibleEditors(Window window) =>
        window.GetVisualDescendants().OfType<AvaloniaEdit.TextEditor>().Where(editor => editor.IsEffectivelyVisible);

    /// <summary>Types into the draft as a writer's keystrokes reach it (the headless window takes no keyboard focus).</summary>
    private static async Task<AvaloniaEdit.TextEditor> WriteInDraft(Window window, SceneEditorViewModel scene, string text)
    {
        scene.ShowWriteMode = true;
        await Settle(window);
        var draft = VisibleEditors(window).First();
        // PerformTextInput inserts the text at the caret through the text area's input handling,
        // instead of setting Text directly.
        draft.TextArea.PerformTextInput(text);
        await Settle(window);
        return draft;
    }

    /// <summary>Whether every shown element of the word's first occurrence carries an underline decoration.</summary>
    private static bool IsUnderlined(AvaloniaEdit.TextEditor editor, string word)
    {
        var textView = editor.TextArea.TextView;
        // Visual lines are built on demand; EnsureVisualLines makes them exist before
        // GetVisualLine is asked for one.
        textView.EnsureVisualLines();
        var start = editor.Text.IndexOf(word, StringComparison.Ordinal);
        var line = textView.GetVisualLine(editor.Document.GetLineByOffset(start).LineNumber)!;
        // Turns the document offset into a column within the visual line. For 'She walkd to the
        // harbour.' on the first line, start is 4 and the line offset is 0, so the column is 4.
        var column = start - line.FirstDocumentLine.Offset;
        // Keeps the elements whose span overlaps the word. An element at 2 with length 5 overlaps
        // 'walkd' at 4 to 9, because 2 < 9 and 7 > 4.
        var elements = line.Elements.Where(element =>
            element.RelativeTextOffset < column + word.Length && element.RelativeTextOffset + element.DocumentLength > column).ToList();
        // Requiring at least one element stops All from passing on an empty list. Every
        // overlapping element needs a decoration, so a partly underlined word counts as not
        // underlined.
        return elements.Count > 0 && elements.All(element => element.TextRunProperties.TextDecorations is { Count: > 0 });
    }

    private static async Task Settle(Window window, int rounds = 4)
    {
        // Each round runs the queued dispatcher jobs, then pauses 10 ms so timers and posted work
        // can queue more; four rounds by default.
        for (var i = 0; i < rounds; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }
}
