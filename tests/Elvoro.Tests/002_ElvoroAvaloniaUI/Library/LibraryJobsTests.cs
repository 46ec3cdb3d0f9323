/*
 * Drives LibraryViewModel commands on a fresh library from SceneJobsTests.NewLibrary inside the
 * shared headless session, then checks the node tree. Each test walks the whole tree with AllNodes
 * and compares counts, or looks up nodes by id, before and after a command. The commands create
 * and rename each kind of item, add a trait after a metric was selected, add a tag relation in the
 * tag editor, register an imported image, and delete a tag to the bin and restore it.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.Core.Ids;
using Elvoro.Tests.Analytics;
using Xunit;

namespace Elvoro.Tests.Library;

/// <summary>
/// The Library's own commands on a Novel starter project: each kind of item created from its
/// category and renamed as the tree's inline rename commits it, a tag relation set in the tag
/// editor, an image registered, and the recycle bin's delete and restore.
/// </summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class LibraryJobsTests
{
    /// <summary>
    /// Each row pairs a category's short name with a node class name. Notes and Tags appear twice
    /// each, once for an item and once for a folder.
    /// </summary>
    [Theory]
    [InlineData("Tags", "TagNodeViewModel")]
    [InlineData("Traits", "TraitKeyNodeViewModel")]
    [InlineData("Metrics", "MetricKeyNodeViewModel")]
    [InlineData("Markers", "MarkerNodeViewModel")]
    [InlineData("Outcomes", "OutcomeNodeViewModel")]
    [InlineData("Notes", "BackgroundNoteNodeViewModel")]
    [InlineData("Notes", "BackgroundNoteFolderNodeViewModel")]
    [InlineData("Tags", "TagFolderNodeViewModel")]
    public Task AnItemCreatedFromItsCategoryIsRenamedInTheTree(string category, string nodeType) => AnalyticsHeadless.Run(() =>
    {
        var library = SceneJobsTests.NewLibrary();
        var group = library.Categories.Single(candidate => candidate.ShortName == category).Group;
        // Tags and tag folders are added into a tag type (the Characters type), the rest at their category.
        LibraryNodeViewModel target = category == "Tags" ? AllNodes(library).OfType<TagTypeNodeViewModel>().First() : group;
        // Any node type not named here falls through to AddFolderCommand, which serves both the
        // note-folder row and the tag-folder row.
        System.Windows.Input.ICommand command = nodeType switch
        {
            "TagNodeViewModel" => library.AddTagToNodeCommand,
            "TraitKeyNodeViewModel" => library.AddTraitKeyCommand,
            "MetricKeyNodeViewModel" => library.AddMetricToNodeCommand,
            "MarkerNodeViewModel" => library.AddMarkerToNodeCommand,
            "OutcomeNodeViewModel" => library.AddOutcomeToNodeCommand,
            "BackgroundNoteNodeViewModel" => library.AddBackgroundNoteCommand,
            _ => library.AddFolderCommand,
        };
        // Nodes are matched by their exact runtime type name, so subclasses do not count toward
        // this type.
        var before = AllNodes(library).Count(node => node.GetType().Name == nodeType);

        command.Execute(target);
        // The new item is selected for its inline rename, which commits through RenameNode.
        var created = Assert.IsAssignableFrom<LibraryNodeViewModel>(library.Selected);
        library.RenameNode(created.Id, "Harbour Watch");

        var shown = AllNodes(library).Where(node => node.GetType().Name == nodeType).ToList();
        Assert.Equal(before + 1, shown.Count);
        // The name is checked with a case-insensitive Contains rather than with equality.
        Assert.Contains(shown, node => node.Id == created.Id && node.Name.Contains("Harbour Watch", StringComparison.OrdinalIgnoreCase));
        return Task.CompletedTask;
    });

    [Fact]
    public Task TraitsPlusAfterAMetricWasSelectedAddsATrait() => AnalyticsHeadless.Run(() =>
    {
        var library = SceneJobsTests.NewLibrary();
        // A metric is selected while Metrics is active, and then Traits becomes active. The check
        // is that the single create choice follows the active category rather than the selection.
        library.ActiveCategory = library.Categories.Single(category => category.ShortName == "Metrics");
        library.Selected = AllNodes(library).OfType<MetricKeyNodeViewModel>().First();
        library.ActiveCategory = library.Categories.Single(category => category.ShortName == "Traits");
        var before = AllNodes(library).OfType<TraitKeyNodeViewModel>().Count();

        // As the category's "+" runs its single choice.
        var add = Assert.Single(library.CategoryCreateChoices);
        Assert.True(add.Command.CanExecute(add.Parameter));
        add.Command.Execute(add.Parameter);

        Assert.Equal(before + 1, AllNodes(library).OfType<TraitKeyNodeViewModel>().Count());
        return Task.CompletedTask;
    });

    [Fact]
    public Task ARelationSetInTheTagEditorIsKeptOnTheTag() => AnalyticsHeadless.Run(() =>
    {
        var library = SceneJobsTests.NewLibrary();
        // The starter project holds one tag: a second one to relate it to.
        library.AddTagToNodeCommand.Execute(AllNodes(library).OfType<TagTypeNodeViewModel>().First());
        var tagNode = AllNodes(library).OfType<TagNodeViewModel>().First();
        library.OpenEditorFor(tagNode);
        var editor = Assert.IsType<TagEditorViewModel>(library.ActiveEditor);
        var other = editor.RelationshipTargetChoices.First();

        editor.NewRelationshipTarget = other;
        editor.NewRelationshipScoreText = "3";
        editor.AddRelationshipStartCommand.Execute(null);

        // The relation must appear both as the editor's only row and in the tag's
        // RelationshipStarts with a start score of 3, taken from the score text.
        var row = Assert.Single(editor.RelationshipEditorRows);
        Assert.Equal(other.Id, row.TargetTagId);
        Assert.Contains(tagNode.Tag.RelationshipStarts, start => start.TargetTagId == other.Id.Value && start.StartScore == 3);
        return Task.CompletedTask;
    });

    [Fact]
    public Task AnImportedImageShowsInTheImagesCategory() => AnalyticsHeadless.Run(() =>
    {
        var library = SceneJobsTests.NewLibrary();
        var images = library.Categories.Single(candidate => candidate.ShortName == "Images").Group;
        var path = Path.Combine(Path.GetTempPath(), $"elvoro-image-{Guid.NewGuid():N}.png");
        // A 4×3 bitmap is saved as a PNG file, so the asset's LocalPath points at an existing
        // file; the file is deleted at the end.
        using (var bitmap = new WriteableBitmap(new Avalonia.PixelSize(4, 3), new Avalonia.Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul))
            bitmap.Save(path);
        var asset = new ImageAsset(AssetId.New()) { LocalPath = path, Width = 4, Height = 3 };

        // As the Library's file import registers what it staged.
        library.RegisterImportedAssets([asset]);

        Assert.Contains(AllNodes(library).OfType<AssetNodeViewModel>(), node => node.Asset.Id == asset.Id);
        // The asset must appear somewhere in the tree and also directly among the Images group's
        // children.
        Assert.Contains(images.Children.OfType<AssetNodeViewModel>(), node => node.Asset.Id == asset.Id);
        File.Delete(path);
        return Task.CompletedTask;
    });

    [Fact]
    public Task ADeletedTagShowsInTheBinAndIsRestoredToItsFolder() => AnalyticsHeadless.Run(async () =>
    {
        var library = SceneJobsTests.NewLibrary();
        var tagNode = AllNodes(library).OfType<TagNodeViewModel>().First();
        var tagId = tagNode.Tag.Id.Value;

        // Deleting moves the tag into BinGroup as a RecycledTagNodeViewModel, and restoring it by
        // id takes it back out of the bin.
        await library.DeleteNodeCommand.ExecuteAsync(tagNode);

        Assert.DoesNotContain(AllNodes(library).OfType<TagNodeViewModel>(), node => node.Tag.Id.Value == tagId);
        Assert.Contains(library.BinGroup.Children.OfType<RecycledTagNodeViewModel>(), node => node.Tag.Id.Value == tagId);
        Assert.True(library.CanRestoreTagToOriginal(tagId));

        library.RestoreTagToOriginalFolderCommand.Execute(tagId);

        Assert.Contains(AllNodes(library).OfType<TagNodeViewModel>(), node => node.Tag.Id.Value == tagId);
        Assert.DoesNotContain(library.BinGroup.Children.OfType<RecycledTagNodeViewModel>(), node => node.Tag.Id.Value == tagId);
    });

    /// <summary>
    /// Collects every node depth first: for each category, its group node, then the category's
    /// Children and all of their descendants through Children.
    /// </summary>
    internal static List<LibraryNodeViewModel> AllNodes(LibraryViewModel library)
    {
        var nodes = new List<LibraryNodeViewModel>();
        void Walk(IEnumerable<LibraryNodeViewModel> level)
        {
            foreach (var node in level)
            {
                nodes.Add(node);
                Walk(node.Children);
            }
        }

        foreach (var category in library.Categories)
        {
            nodes.Add(category.Group);
            Walk(category.Children);
        }
        // A new list is built on each call, so a count taken before a command does not change when
        // the tree does.
        return nodes;
    }
}
