using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.Tests.Analytics;
using Xunit;

namespace Elvoro.Tests.Shell;

/// <summary>Undo and redo: the shell's active undo and redo commands over the shown section's history.</summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class UndoRedoTests
{
    [Fact]
    public Task UndoTakesBackANewNoteAndRedoPutsItBack() => AnalyticsHeadless.Run(async () =>
    {
        var (window, shell) = await ShellHarness.OpenMainWindow("--new-project=1");
        await ShellHarness.Until(() => !shell.IsWarmingUp);
        shell.NavigateToSection("Library");
        var library = shell.Library;
        library.EnsureInitialized();
        var notes = AllNodes(library).OfType<GroupNodeViewModel>()
            .First(group => library.AddBackgroundNoteCommand.CanExecute(group) && group.Name.Contains("NOTES", StringComparison.Ordinal));
        var before = AllNodes(library).Count;

        library.AddBackgroundNoteCommand.Execute(notes);
        await ShellHarness.Settle();
        Assert.Equal(before + 1, AllNodes(library).Count);
        Assert.True(shell.HasActiveUndo);

        shell.ActiveUndoCommand!.Execute(null);
        await ShellHarness.Settle();
        Assert.Equal(before, AllNodes(library).Count);
        Assert.True(shell.HasActiveRedo);

        shell.ActiveRedoCommand!.Execute(null);
        await ShellHarness.Settle();
        Assert.Equal(before + 1, AllNodes(library).Count);
        window.Close();
    });

    private static List<LibraryNodeViewModel> AllNodes(LibraryViewModel library)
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
        return nodes;
    }
}
