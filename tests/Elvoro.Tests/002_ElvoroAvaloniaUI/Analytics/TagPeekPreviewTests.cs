using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AppDomain.Library.Reading;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.TagReading;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.Views.Editors.Tag;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Xunit;

namespace Elvoro.Tests.Analytics;

/// <summary>The tag peek's reading view, shown in a headless window at the widths a user drags it to.</summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class TagPeekPreviewTests
{
    [Fact]
    public Task ReferencedInListStacksWhenThePeekIsNarrowAndWrapsWhenWide() => AnalyticsHeadless.Run(async () =>
    {
        var library = ProjectManager.CreateWithStarterContent(new MutationEvents(), ProjectTemplate.Novel).LibraryManager;
        var characters = library.Registry.Types.Items.First(type => type.Id == DefaultTagTypes.Character.Id);
        var hero = new CharacterTag(characters) { Name = "Hero" };
        var rival = new CharacterTag(characters) { Name = "Rival" };
        library.Registry.RegisterTag(hero);
        library.Registry.RegisterTag(rival);
        // The hero is named in the rival's "Enemy" field.
        var facts = new TagReadFactsProjector(library).Project(hero) with
        {
            ReverseRelationshipGroups = [new TagReadRelationshipGroup(Guid.NewGuid(), "Enemy", [new TagReadLink(rival.Id, "Rival", "Character", "#336699")])],
        };
        var view = new TagPreviewContentView { DataContext = new TagPeekViewModel(hero, facts) };
        var window = new Window { Width = 500, Height = 700, Content = view };
        window.Show();
        await Settle();
        var wrap = view.GetVisualDescendants().OfType<ItemsControl>().Single(control => control.Name == "RenderedReferenceWrap");
        var stack = view.GetVisualDescendants().OfType<ItemsControl>().Single(control => control.Name == "RenderedReferenceStack");
        Assert.Contains("w-narrow", view.Classes);
        Assert.False(wrap.IsVisible);
        Assert.True(stack.IsVisible);

        window.Width = 1200;
        await Settle();
        Assert.DoesNotContain("w-narrow", view.Classes);
        Assert.True(wrap.IsVisible);
        Assert.False(stack.IsVisible);
        window.Close();
    });

    [Fact]
    public Task TagEditorReferencedInListStacksWhenNarrow() => AnalyticsHeadless.Run(async () =>
    {
        var library = Elvoro.Tests.Library.SceneJobsTests.NewLibrary();
        library.AddTagToNodeCommand.Execute(Elvoro.Tests.Library.LibraryJobsTests.AllNodes(library).OfType<TagTypeNodeViewModel>().First());
        var nodes = Elvoro.Tests.Library.LibraryJobsTests.AllNodes(library).OfType<TagNodeViewModel>().ToList();
        // The starter tag names the new tag in its first trait's text.
        var (source, target) = (nodes.First(node => node.Tag.TraitFolder.GetAllTraits().Any(trait => trait.DisplayText.Length > 3)), nodes.First(node => node.Tag.TraitFolder.GetAllTraits().All(trait => trait.DisplayText.Length <= 3)));
        var trait = source.Tag.TraitFolder.GetAllTraits().First(trait => trait.DisplayText.Length > 3);
        Assert.True(library.CommandManager.Execute(new IdentityAddCommand<TextAnnotation>(() => trait.Annotations,
            [new TextAnnotation(target.Tag.Id, 0, 3, trait.NextBirthSequence())])).Success);
        library.OpenEditorFor(target);
        var editor = Assert.IsType<TagEditorViewModel>(library.ActiveEditor);
        // As the editor host does when it shows the editor.
        editor.AttachView();
        var panels = new TagWorldbuildingPanels { DataContext = editor };
        var window = new Window { Width = 500, Height = 700, Content = panels };
        window.Show();
        await Settle();
        foreach (var expander in panels.GetVisualDescendants().OfType<Expander>())
            expander.IsExpanded = true;
        await Settle();
        Assert.NotEmpty(editor.ReverseRelationshipGroups);
        var columns = panels.GetVisualDescendants().OfType<ItemsControl>().Single(control => control.Name == "ReferenceColumns");
        var stack = panels.GetVisualDescendants().OfType<ItemsControl>().Single(control => control.Name == "ReferenceStack");

        Assert.Contains("w-narrow", panels.Classes);
        Assert.False(columns.IsVisible);
        Assert.True(stack.IsVisible);

        window.Width = 1200;
        await Settle();
        Assert.True(columns.IsVisible);
        Assert.False(stack.IsVisible);
        window.Close();
    });

    [Fact]
    public Task TagEditorTraitTreeStacksAboveTheDetailWhenNarrow() => AnalyticsHeadless.Run(async () =>
    {
        var library = Elvoro.Tests.Library.SceneJobsTests.NewLibrary();
        library.OpenEditorFor(Elvoro.Tests.Library.LibraryJobsTests.AllNodes(library).OfType<TagNodeViewModel>().First());
        var section = new TagTraitsSection { DataContext = Assert.IsType<TagEditorViewModel>(library.ActiveEditor) };
        var window = new Window { Width = 500, Height = 700, Content = section };
        window.Show();
        await Settle();
        var tree = section.GetVisualDescendants().OfType<Border>().Single(control => control.Name == "PartTraitTree");
        var splitter = section.GetVisualDescendants().OfType<GridSplitter>().Single(control => control.Name == "PartTraitSplitter");
        var detail = section.GetVisualDescendants().OfType<Border>().Single(control => control.Name == "PartTraitDetail");

        Assert.Contains("w-narrow", section.Classes);
        Assert.Equal((0, 1, 3), (Grid.GetRow(tree), Grid.GetRowSpan(tree), Grid.GetColumnSpan(tree)));
        Assert.Equal((1, 0, 1, 3, GridResizeDirection.Rows), (Grid.GetRow(splitter), Grid.GetColumn(splitter), Grid.GetRowSpan(splitter), Grid.GetColumnSpan(splitter), splitter.ResizeDirection));
        Assert.Equal((2, 0, 1, 3), (Grid.GetRow(detail), Grid.GetColumn(detail), Grid.GetRowSpan(detail), Grid.GetColumnSpan(detail)));
        Assert.True(detail.Bounds.Top >= tree.Bounds.Bottom);

        window.Width = 1200;
        await Settle();
        Assert.DoesNotContain("w-narrow", section.Classes);
        Assert.Equal((0, 3, 1), (Grid.GetColumn(tree), Grid.GetRowSpan(tree), Grid.GetColumnSpan(tree)));
        Assert.Equal((0, 1, 3, GridResizeDirection.Columns), (Grid.GetRow(splitter), Grid.GetColumn(splitter), Grid.GetRowSpan(splitter), splitter.ResizeDirection));
        Assert.Equal((0, 2, 3, 1), (Grid.GetRow(detail), Grid.GetColumn(detail), Grid.GetRowSpan(detail), Grid.GetColumnSpan(detail)));
        Assert.True(detail.Bounds.Left >= tree.Bounds.Right);
        window.Close();
    });

    [Fact]
    public Task GalleryHeroIsSizedByTheGallerysOwnWidth() => AnalyticsHeadless.Run(async () =>
    {
        var library = Elvoro.Tests.Library.SceneJobsTests.NewLibrary();
        library.OpenEditorFor(Elvoro.Tests.Library.LibraryJobsTests.AllNodes(library).OfType<TagNodeViewModel>().First());
        var gallery = Assert.IsType<TagEditorViewModel>(library.ActiveEditor).Gallery;
        // A wide gallery, and a narrow one inside a wide host that has width classes of its own (as a trait's
        // gallery sits in the traits section).
        var wide = new Elvoro.AvaloniaUI.Library.Views.Editors.ImageGalleryBoard { DataContext = gallery };
        var narrow = new Elvoro.AvaloniaUI.Library.Views.Editors.ImageGalleryBoard { DataContext = gallery, Width = 300, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        var host = new HostView { Content = new StackPanel { Children = { wide, narrow } } };
        Elvoro.AvaloniaUI.Interactivity.ResponsiveWidthClasses.SetIsEnabled(host, true);
        var window = new Window { Width = 1200, Height = 900, Content = host };
        window.Show();
        await Settle();
        Border Hero(UserControl board) => board.GetLogicalDescendants().OfType<Border>().Single(control => control.Name == "PartViewer");

        Assert.Contains("w-wide", host.Classes);
        Assert.Contains("w-wide", wide.Classes);
        Assert.Contains("w-narrow", narrow.Classes);
        Assert.Equal((280d, 280d), (Hero(wide).Height, Hero(wide).MaxWidth));
        Assert.Equal((220d, 220d), (Hero(narrow).Height, Hero(narrow).MaxWidth));
        window.Close();
    });

    private sealed class HostView : UserControl;

    private static async Task Settle()
    {
        for (var i = 0; i < 6; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
