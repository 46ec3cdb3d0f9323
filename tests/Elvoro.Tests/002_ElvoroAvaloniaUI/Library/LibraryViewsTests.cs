/*
 * Drives the Library section's views in a headless window against a Novel starter project built by
 * the real services. The tests check that each editor view model gets its matching view, that a
 * tag editor shows its traits and relations panels, that a comment row previews its anchored
 * prose, and that responsive width classes restack panels and size the gallery hero. NewLibrary
 * and AllNodes reuse the scene and library job tests, so every test starts from the same Library.
 * Show opens a sized window, and Settle pumps the UI dispatcher between steps so bindings and
 * layout catch up. BindingWarnings gathers missing-accessor binding warnings and keeps only those
 * whose path fails on a shown control's data context.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Logging;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Trait;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.Views;
using Elvoro.AvaloniaUI.Library.Views.Editors;
using Elvoro.AvaloniaUI.Library.Views.Editors.Tag;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor.Views;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Tests.Analytics;
using Xunit;

namespace Elvoro.Tests.Library;

/// <summary>
/// The Library section as the program builds it: the real services and a Novel starter project,
/// the Library view model shown in a headless window (the one headless session the 002 tests share).
/// </summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class LibraryViewsTests
{
    [Fact]
    public Task EachNodeOpensItsEditorViewOnItsEditor() => AnalyticsHeadless.Run(async () =>
    {
        // Sets the process-wide Avalonia log sink, so binding warnings from every view built after
        // this point reach the collector.
        var sink = new BindingWarnings();
        Logger.Sink = sink;
        var library = NewLibrary();
        var window = Show(new LibraryControl { DataContext = library });
        // The background note editor only has a node to open once a note exists, so one is added
        // to the first group that the command accepts and whose name contains NOTES. First throws
        // if the starter project has no such group.
        var notes = AllNodes(library).OfType<GroupNodeViewModel>().First(group => library.AddBackgroundNoteCommand.CanExecute(group)
            && group.Name.Contains("NOTES", StringComparison.Ordinal));
        library.AddBackgroundNoteCommand.Execute(notes);
        await Settle(window);
        // Pending warnings are judged now, while the controls that raised them are still shown.
        // After the next editor replaces them they would no longer be visible and would be
        // dropped.
        sink.KeepUnresolved();

        // Each editor view model type is paired with the view the editor host should render for
        // it. The final assertion requires every key to be opened, so a new editor type needs a
        // pair here.
        var viewFor = new Dictionary<Type, Type>
        {
            [typeof(TagEditorViewModel)] = typeof(TagEditorView),
            [typeof(TagTypeEditorViewModel)] = typeof(TagTypeEditorView),
            [typeof(SceneEditorViewModel)] = typeof(SceneEditorView),
            [typeof(BackgroundNoteEditorViewModel)] = typeof(BackgroundNoteEditorView),
            [typeof(TraitKeyEditorViewModel)] = typeof(TraitKeyEditorView),
            [typeof(MetricKeyEditorViewModel)] = typeof(MetricKeyEditorView),
            [typeof(MarkerEditorViewModel)] = typeof(MarkerEditorView),
            [typeof(OutcomeEditorViewModel)] = typeof(OutcomeEditorView),
        };
        var opened = new HashSet<Type>();
        // DistinctBy visits one node per node view-model type rather than every node. Several node
        // kinds may open the same editor type, which the opened set deduplicates.
        foreach (var node in AllNodes(library).DistinctBy(node => node.GetType()))
        {
            library.OpenEditorFor(node);
            await Settle(window);
            // Collapsed sections build their content only when opened.
            foreach (var expander in window.GetVisualDescendants().OfType<Expander>().ToList())
                expander.IsExpanded = true;
            await Settle(window);
            sink.KeepUnresolved();
            // A node whose active editor is null or unmapped gets no view assertion, but its
            // binding warnings were already kept just above.
            if (library.ActiveEditor is not { } editor || !viewFor.TryGetValue(editor.GetType(), out var viewType))
                continue;
            // The runtime type must match exactly and the control must be visible, so an editor
            // view hidden from an earlier node does not satisfy the check.
            var view = window.GetVisualDescendants().OfType<Control>()
                .FirstOrDefault(control => control.GetType() == viewType && control.IsEffectivelyVisible);
            Assert.True(view is not null, $"{viewType.Name} is not shown for {node.GetType().Name}");
            Assert.Same(editor, view!.DataContext);
            opened.Add(editor.GetType());
            // The other bodies: a tag's article, a scene's rendered read and its writing surface.
            Action[] modes = editor switch
            {
                TagEditorViewModel tag => [() => tag.ShowArticleView = true, () => tag.ShowArticleView = false],
                SceneEditorViewModel scene => [() => scene.ShowReadView = true, () => scene.ShowWriteMode = true, () => scene.ShowWriteMode = false],
                _ => [],
            };
            // Each mode switch builds another body. Settling and filtering after every switch
            // catches warnings from controls that the next switch hides.
            foreach (var mode in modes)
            {
                mode();
                await Settle(window);
                sink.KeepUnresolved();
            }
        }

        window.Close();
        // Both sides are sorted by name so the opening order does not matter. The test fails if
        // any mapped editor was never reached from the starter nodes plus the added note.
        Assert.Equal(viewFor.Keys.OrderBy(type => type.Name), opened.OrderBy(type => type.Name));
        // Every path the shown editors' markup and code-built views bind resolves on the Library's
        // view models once the views are bound.
        // Left out: a trait row has no IsExpanded for the trait trees' folder style.
        var unresolved = sink.Missing.Where(line => line.Contains("Elvoro.AvaloniaUI.Library.ViewModels")
            && !line.StartsWith("IsExpanded | IsExpanded", StringComparison.Ordinal)).ToList();
        // The failure message lists every kept warning, so a failure names the paths that did not
        // resolve.
        Assert.True(unresolved.Count == 0, string.Join(Environment.NewLine, unresolved));
    });

    [Fact]
    public Task ASelectedTagShowsItsEditorWithItsTraitsAndRelations() => AnalyticsHeadless.Run(async () =>
    {
        var library = NewLibrary();
        var window = Show(new LibraryControl { DataContext = library });
        // The first tag node in the tree becomes the selection, which opens its editor through the
        // Library's own selection handling rather than OpenEditorFor.
        library.Selected = AllNodes(library).OfType<Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags.TagNodeViewModel>().First();
        await Settle(window);

        // Single fails unless exactly one tag editor view is visible.
        var editor = window.GetVisualDescendants().OfType<TagEditorView>().Single(view => view.IsEffectivelyVisible);
        Assert.Contains(editor.GetVisualDescendants(), control => control is Elvoro.AvaloniaUI.Library.Views.Editors.Tag.TagTraitsSection { IsEffectivelyVisible: true });
        Assert.Contains(editor.GetVisualDescendants(), control => control is Elvoro.AvaloniaUI.Library.Views.Editors.Tag.TagRelationshipsSection { IsEffectivelyVisible: true });
        // Leaving the tag unbinds its editor's panels.
        library.Selected = AllNodes(library).OfType<Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits.MetricKeyNodeViewModel>().First();
        // No assertion follows; these steps only exercise the switch away from the tag editor and
        // the window's close.
        await Settle(window);
        window.Close();
    });

    /// <summary>
    /// The first case takes 9 characters from 0, "Rain\nfell", and expects the newline shown as a
    /// space. The second takes 90 characters and expects 60 characters followed by an ellipsis. The
    /// third starts at 400, past the end of the roughly 100-character text, and expects an empty
    /// preview.
    /// </summary>
    [Theory]
    [InlineData(0, 9, "Rain fell")]
    [InlineData(0, 90, "Rain fell on the harbour while the lamps of the old town cam…")]
    [InlineData(400, 5, "")]
    public Task ACommentRowPreviewsTheProseItIsAnchoredTo(int start, int length, string preview) => AnalyticsHeadless.Run(async () =>
    {
        var library = NewLibrary();
        // The node is matched by type name, and First picks the first scene node in tree order.
        var sceneNode = AllNodes(library).First(node => node.GetType().Name == "SceneNodeViewModel");
        library.OpenEditorFor(sceneNode);
        var pane = ((SceneEditorViewModel)library.ActiveEditor!).Draft;
        // As the editor commits typed prose.
        typeof(DraftPaneViewModel).GetMethod("CommitDraft", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(pane,
            ["Rain\nfell on the harbour while the lamps of the old town came on one by one, and the ferry was late.", Array.Empty<Elvoro.AppDomain.Text.Annotations.TextAnnotationAnchor>(),
                Array.Empty<Elvoro.AppDomain.Workspace.Items.Scenes.Draft.DraftCommentAnchor>(), Array.Empty<Elvoro.AppDomain.Text.Formatting.FormatSpanAnchor>()]);
        // Start and length come straight from the theory data; the callback does nothing.
        pane.AddComment("Check the tide tables.", start, length, _ => { });
        // Gives queued continuations one chance to run before the row's preview is read.
        await Task.Yield();

        // Single fails unless the added comment produced exactly one row.
        Assert.Equal(preview, pane.CommentRows.Single().AnchorPreview);
    });

    [Fact]
    public Task TagEditorReferencedInListStacksWhenNarrow() => AnalyticsHeadless.Run(async () =>
    {
        var library = NewLibrary();
        // Adds a new tag under the first tag type, so there is a second tag for the starter tag to
        // reference.
        library.AddTagToNodeCommand.Execute(AllNodes(library).OfType<TagTypeNodeViewModel>().First());
        var nodes = AllNodes(library).OfType<TagNodeViewModel>().ToList();
        // The starter tag names the new tag in its first trait's text.
        var (source, target) = (nodes.First(node => node.Tag.TraitFolder.GetAllTraits().Any(trait => trait.DisplayText.Length > 3)), nodes.First(node => node.Tag.TraitFolder.GetAllTraits().All(trait => trait.DisplayText.Length <= 3)));
        // The trait must be longer than 3 characters so the annotation over characters 0 to 3 lies
        // inside its text.
        var trait = source.Tag.TraitFolder.GetAllTraits().First(trait => trait.DisplayText.Length > 3);
        // Goes through the command manager as an identity add of one TextAnnotation. It links
        // characters 0 to 3 of the trait text to the target tag, using the trait's next birth
        // sequence, and must report Success.
        Assert.True(library.CommandManager.Execute(new IdentityAddCommand<TextAnnotation>(() => trait.Annotations,
            [new TextAnnotation(target.Tag.Id, 0, 3, trait.NextBirthSequence())])).Success);
        library.OpenEditorFor(target);
        var editor = Assert.IsType<TagEditorViewModel>(library.ActiveEditor);
        // As the editor host does when it shows the editor.
        editor.AttachView();
        var panels = new TagWorldbuildingPanels { DataContext = editor };
        // A 500-wide window puts the panels in their narrow width class.
        var window = Show(panels, 500, 700);
        await Settle(window, 6);
        foreach (var expander in panels.GetVisualDescendants().OfType<Expander>())
            expander.IsExpanded = true;
        await Settle(window, 6);
        // The annotation on the source tag's trait appears on the target as a reverse
        // relationship, and that is what fills the reference lists.
        Assert.NotEmpty(editor.ReverseRelationshipGroups);
        var columns = panels.GetVisualDescendants().OfType<ItemsControl>().Single(control => control.Name == "ReferenceColumns");
        var stack = panels.GetVisualDescendants().OfType<ItemsControl>().Single(control => control.Name == "ReferenceStack");

        // At 500 wide, only the stacked list shows and the column layout is hidden.
        Assert.Contains("w-narrow", panels.Classes);
        Assert.False(columns.IsVisible);
        Assert.True(stack.IsVisible);

        // Widening to 1200 swaps the two lists: the columns show and the stack hides.
        window.Width = 1200;
        await Settle(window, 6);
        Assert.True(columns.IsVisible);
        Assert.False(stack.IsVisible);
        window.Close();
    });

    [Fact]
    public Task TagEditorTraitTreeStacksAboveTheDetailWhenNarrow() => AnalyticsHeadless.Run(async () =>
    {
        var library = NewLibrary();
        library.OpenEditorFor(AllNodes(library).OfType<TagNodeViewModel>().First());
        var section = new TagTraitsSection { DataContext = Assert.IsType<TagEditorViewModel>(library.ActiveEditor) };
        var window = Show(section, 500, 700);
        await Settle(window, 6);
        // The three parts are found by name, and Single fails if a name is missing or repeated.
        var tree = section.GetVisualDescendants().OfType<Border>().Single(control => control.Name == "PartTraitTree");
        var splitter = section.GetVisualDescendants().OfType<GridSplitter>().Single(control => control.Name == "PartTraitSplitter");
        var detail = section.GetVisualDescendants().OfType<Border>().Single(control => control.Name == "PartTraitDetail");

        Assert.Contains("w-narrow", section.Classes);
        // The narrow layout is in rows. The tree is in row 0 spanning all three columns, the
        // splitter is in row 1 resizing rows, and the detail is in row 2, so the detail's top is
        // at or below the tree's bottom.
        Assert.Equal((0, 1, 3), (Grid.GetRow(tree), Grid.GetRowSpan(tree), Grid.GetColumnSpan(tree)));
        Assert.Equal((1, 0, 1, 3, GridResizeDirection.Rows), (Grid.GetRow(splitter), Grid.GetColumn(splitter), Grid.GetRowSpan(splitter), Grid.GetColumnSpan(splitter), splitter.ResizeDirection));
        Assert.Equal((2, 0, 1, 3), (Grid.GetRow(detail), Grid.GetColumn(detail), Grid.GetRowSpan(detail), Grid.GetColumnSpan(detail)));
        Assert.True(detail.Bounds.Top >= tree.Bounds.Bottom);

        window.Width = 1200;
        await Settle(window, 6);
        Assert.DoesNotContain("w-narrow", section.Classes);
        // The wide layout is in columns. The tree is in column 0 spanning three rows, the splitter
        // is in column 1 resizing columns, and the detail is in column 2, to the right of the
        // tree.
        Assert.Equal((0, 3, 1), (Grid.GetColumn(tree), Grid.GetRowSpan(tree), Grid.GetColumnSpan(tree)));
        Assert.Equal((0, 1, 3, GridResizeDirection.Columns), (Grid.GetRow(splitter), Grid.GetColumn(splitter), Grid.GetRowSpan(splitter), splitter.ResizeDirection));
        Assert.Equal((0, 2, 3, 1), (Grid.GetRow(detail), Grid.GetColumn(detail), Grid.GetRowSpan(detail), Grid.GetColumnSpan(detail)));
        Assert.True(detail.Bounds.Left >= tree.Bounds.Right);
        window.Close();
    });

    [Fact]
    public Task GalleryHeroIsSizedByTheGallerysOwnWidth() => AnalyticsHeadless.Run(async () =>
    {
        var library = NewLibrary();
        library.OpenEditorFor(AllNodes(library).OfType<TagNodeViewModel>().First());
        var gallery = Assert.IsType<TagEditorViewModel>(library.ActiveEditor).Gallery;
        // A wide gallery, and a narrow one inside a wide host that has width classes of its own (as a trait's
        // gallery sits in the traits section).
        var wide = new ImageGalleryBoard { DataContext = gallery };
        // A fixed 300 width with left alignment stops the narrow board from stretching to the
        // host's 1200-wide layout.
        var narrow = new ImageGalleryBoard { DataContext = gallery, Width = 300, HorizontalAlignment = HorizontalAlignment.Left };
        var host = new HostView { Content = new StackPanel { Children = { wide, narrow } } };
        // The host gets width classes of its own. The boards' classes must then come from their
        // own widths, not from the host.
        ResponsiveWidthClasses.SetIsEnabled(host, true);
        var window = Show(host, 1200, 900);
        await Settle(window, 6);
        // The hero border is found in logical descendants by its name, PartViewer.
        Border Hero(UserControl board) => board.GetLogicalDescendants().OfType<Border>().Single(control => control.Name == "PartViewer");

        Assert.Contains("w-wide", host.Classes);
        Assert.Contains("w-wide", wide.Classes);
        Assert.Contains("w-narrow", narrow.Classes);
        // At the wide width the hero is 280 high with a 280 max width; at the narrow width it is
        // 220 for both.
        Assert.Equal((280d, 280d), (Hero(wide).Height, Hero(wide).MaxWidth));
        Assert.Equal((220d, 220d), (Hero(narrow).Height, Hero(narrow).MaxWidth));
        window.Close();
    });

    /// <summary>
    /// Reuses the scene tests' builder so both classes work on the same kind of starter Library.
    /// </summary>
    private static LibraryViewModel NewLibrary() => SceneJobsTests.NewLibrary();

    private static List<LibraryNodeViewModel> AllNodes(LibraryViewModel library) => LibraryJobsTests.AllNodes(library);

    /// <summary>
    /// Unlike the Beta Reading helper, no shell is set as the window's data context; the content
    /// carries its own view model.
    /// </summary>
    private static Window Show(Control content, double width = 1400, double height = 900)
    {
        var window = new Window { Width = width, Height = height, Content = content };
        window.Show();
        return window;
    }

    /// <summary>
    /// Each round runs the queued dispatcher jobs and then waits 10 ms. Four rounds is the default,
    /// and the layout tests pass 6.
    /// </summary>
    private static async Task Settle(Window window, int rounds = 4)
    {
        for (var i = 0; i < rounds; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }

    /// <summary>
    /// A bare UserControl that gives the gallery test a host able to carry its own width classes.
    /// </summary>
    private sealed class HostView : UserControl;

    /// <summary>
    /// Collects binding warnings about paths that could not be resolved, then filters them against
    /// each control's actual data context.
    /// </summary>
    private sealed class BindingWarnings : ILogSink
    {
        /// <summary>
        /// Raw warnings wait here until KeepUnresolved judges them against their sources.
        /// </summary>
        private readonly List<(object? Source, string Path, string Text)> _pending = [];

        public HashSet<string> Missing { get; } = [];

        /// <summary>
        /// Only Binding-area entries at Warning level or above reach Log.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, []);

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            var text = string.Join(" | ", propertyValues.Select(value => value?.ToString()));
            // Only missing-accessor warnings with at least two property values are queued, and the
            // second value is taken as the binding path. The joined text is what Missing stores,
            // so the Library test's IsExpanded exclusion matches against its start.
            if (text.Contains("Could not find a matching property accessor") && propertyValues.Length > 1)
                _pending.Add((source, propertyValues[1]?.ToString() ?? string.Empty, text));
        }

        /// <summary>
        /// Keeps the warnings of shown controls whose path still does not resolve on the control's
        /// data context (a writer surface reads its host's model until write mode binds its pane).
        /// </summary>
        public void KeepUnresolved()
        {
            // A warning is kept when its source is a visual that is still visible and attached to
            // a top level, and that either has no data context or a context the path fails on.
            // Warnings whose path does resolve were raised before the right context arrived.
            foreach (var (source, path, text) in _pending)
                if (source is Visual { IsEffectivelyVisible: true } shown && TopLevel.GetTopLevel(shown) is not null
                    && (shown.DataContext is not { } context || !Resolves(context, path)))
                    Missing.Add(text);
            // Clearing after each pass means every batch is judged once, against the controls
            // shown at that moment.
            _pending.Clear();
        }

        /// <summary>
        /// Walks the dot-separated path one public instance property at a time, after dropping any
        /// leading '!'. For example, "Tag.Name" reads Tag on the context and then Name on that
        /// value. A null value midway, or a missing or empty segment, makes the lookup fail and
        /// returns false.
        /// </summary>
        private static bool Resolves(object context, string path)
        {
            object? current = context;
            foreach (var segment in path.TrimStart('!').Split('.'))
            {
                var property = current?.GetType().GetProperty(segment, BindingFlags.Instance | BindingFlags.Public);
                if (property is null)
                    return false;
                current = property.GetValue(current);
            }

            return true;
        }
    }
}
