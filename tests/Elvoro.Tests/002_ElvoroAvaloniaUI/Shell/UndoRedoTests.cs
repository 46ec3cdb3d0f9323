/*
 * Checks the shell's active undo and redo against the Library's history, both through the commands
 * and through the ribbon buttons. Each test makes one step with AddNote, which shows the Library
 * and runs AddBackgroundNoteCommand on a notes group. The tests then compare node counts from
 * LibraryJobsTests.AllNodes or read button and tooltip state.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Elvoro.AvaloniaUI.Shell;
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
        var library = shell.Library;
        var before = await AddNote(shell);
        Assert.Equal(before + 1, AllNodes(library).Count);
        Assert.True(shell.HasActiveUndo);

        // Undo should remove the added note, so the count drops back to before, and a redo becomes
        // available.
        shell.ActiveUndoCommand!.Execute(null);
        await ShellHarness.Settle();
        Assert.Equal(before, AllNodes(library).Count);
        Assert.True(shell.HasActiveRedo);

        shell.ActiveRedoCommand!.Execute(null);
        await ShellHarness.Settle();
        Assert.Equal(before + 1, AllNodes(library).Count);
        window.Close();
    });

    [Fact]
    public Task UndoAndRedoEnableOnlyWithTheShownSectionsHistory() => AnalyticsHeadless.Run(async () =>
    {
        var (window, shell) = await ShellHarness.OpenMainWindow("--new-project=1");
        await ShellHarness.Until(() => !shell.IsWarmingUp);
        var buttons = window.GetVisualDescendants().OfType<Button>().ToList();
        // The buttons are matched by automation name; Single throws unless exactly one button
        // carries each name.
        var undo = buttons.Single(button => AutomationProperties.GetName(button) == "Undo");
        var redo = buttons.Single(button => AutomationProperties.GetName(button) == "Redo");

        await AddNote(shell);
        Assert.True(undo.IsEffectivelyEnabled);
        // Redo stays off because nothing has been undone yet.
        Assert.False(redo.IsEffectivelyEnabled);

        // Analysis keeps no history, so its buttons stay off while the Library holds a step.
        shell.NavigateToSection("Analytics");
        await ShellHarness.Settle();
        Assert.False(undo.IsEffectivelyEnabled);
        Assert.False(redo.IsEffectivelyEnabled);
        window.Close();
    });

    [Fact]
    public Task AStepWithoutALabelReadsAsTheLastChange() => AnalyticsHeadless.Run(async () =>
    {
        var (window, shell) = await ShellHarness.OpenMainWindow("--new-project=1");
        await ShellHarness.Until(() => !shell.IsWarmingUp);

        await AddNote(shell);
        // The note step has no label, so the tooltip uses the generic text.
        Assert.Equal("Undo last change (Ctrl+Z)", shell.ActiveUndoTooltip);
        window.Close();
    });

    /// <summary>Adds a background note in the Library and returns the node count before it.</summary>
    private static async Task<int> AddNote(MainWindowViewModel shell)
    {
        shell.NavigateToSection("Library");
        var library = shell.Library;
        library.EnsureInitialized();
        // The group must both accept the command and contain "NOTES" in its name; the comparison
        // is ordinal, so it is case-sensitive, and First throws if no group qualifies.
        var notes = AllNodes(library).OfType<GroupNodeViewModel>()
            .First(group => library.AddBackgroundNoteCommand.CanExecute(group) && group.Name.Contains("NOTES", StringComparison.Ordinal));
        // The count is taken before executing, so callers can expect before + 1 afterwards.
        var before = AllNodes(library).Count;

        library.AddBackgroundNoteCommand.Execute(notes);
        await ShellHarness.Settle();
        return before;
    }

    private static List<LibraryNodeViewModel> AllNodes(LibraryViewModel library) => Library.LibraryJobsTests.AllNodes(library);
}
