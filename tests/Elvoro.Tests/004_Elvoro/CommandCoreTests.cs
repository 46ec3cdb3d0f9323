/*
 * Exercises the command core on identity tracks of CoreNote items, reading each track's order back
 * as comma-joined names. Add, remove, shift and swap commands are executed, undone and
 * re-executed. Refusals come back as a failed CommandResult carrying an error type, and a batch
 * with one refused child leaves the track as it was. Two private Command subclasses cover a
 * command whose undo is blocked and the one-level shadow that CanExecute probes with.
 */
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Enums;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Xunit;

namespace Elvoro.Tests.Core;

/// <summary>A plain named item for identity tracks.</summary>
internal sealed class CoreNote(string name) : IUnique, IName
{
    /// <summary>
    /// Each note gets its own Guid, so two notes with the same name are still different items.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public string Name { get; set; } = name;
}

public class CommandCoreTests
{
    /// <summary>
    /// Track(3) builds n0, n1 and n2 on a stack made from a copy of the array; the array is
    /// returned so tests can pass the exact instances to commands.
    /// </summary>
    private static (IdentityTrack<CoreNote> Track, CoreNote[] Notes) Track(int count)
    {
        var notes = Enumerable.Range(0, count).Select(i => new CoreNote("n" + i)).ToArray();
        return (TrackFactory.NewIdentityStack(notes.ToList()), notes);
    }

    private static string Names(IdentityTrack<CoreNote> track) => string.Join(",", track.Items.Select(n => n.Name));

    [Fact]
    public void AddIsExecutedUndoneAndRedone()
    {
        var (track, _) = Track(2);
        // With addIndex 1, both new items go in before n1 and keep their given order: n0,x,y,n1.
        var command = new IdentityAddCommand<CoreNote>(track, [new CoreNote("x"), new CoreNote("y")], addIndex: 1);

        Assert.Equal(CommandResult.Ok(), command.Execute());
        Assert.True(command.Executed);
        Assert.Equal("n0,x,y,n1", Names(track));

        Assert.Equal(CommandResult.Ok(), command.Undo());
        Assert.False(command.Executed);
        Assert.Equal("n0,n1", Names(track));

        // After an undo, Executed is false again, so the same command can run a second time.
        Assert.Equal(CommandResult.Ok(), command.Execute());
        Assert.Equal("n0,x,y,n1", Names(track));
    }

    [Fact]
    public void RemovingSeveralItemsUndoesBackIntoTheirPlaces()
    {
        var (track, notes) = Track(4);
        // Removing n1 and n3 leaves n0,n2; undo puts each back at its old index, which restores
        // n0,n1,n2,n3.
        var command = new IdentityRemoveCommand<CoreNote>(track, [notes[1], notes[3]]);

        Assert.True(command.Execute().Success);
        Assert.Equal("n0,n2", Names(track));
        Assert.True(command.Undo().Success);
        Assert.Equal("n0,n1,n2,n3", Names(track));
    }

    [Theory]
    [InlineData(0, 3, "n1,n2,n3,n0")] // moving down: the item takes the drop index
    [InlineData(3, 0, "n3,n0,n1,n2")] // moving up: the item takes the drop index
    public void ShiftMovesToTheDropGapAndUndoRestoresTheOrder(int item, int dropIndex, string expected)
    {
        // Traced: moving n0 with drop index 3 gives n1,n2,n3,n0, with n0 at index 3; moving n3
        // with drop index 0 puts it first.
        var (track, notes) = Track(4);
        var command = new IdentityShiftCommand<CoreNote>(track, notes[item], dropIndex);

        Assert.True(command.Execute().Success);
        Assert.Equal(expected, Names(track));
        Assert.True(command.Undo().Success);
        Assert.Equal("n0,n1,n2,n3", Names(track));
    }

    [Fact]
    public void CanExecuteProbesWithoutTouchingTheLiveTrack()
    {
        var (track, notes) = Track(3);
        // CanExecute succeeds, yet the order is unchanged, so the probe ran elsewhere; executing
        // the swap of the two ends then gives n2,n1,n0.
        var command = new IdentitySwapCommand<CoreNote>(track, notes[0], notes[2]);

        Assert.True(command.CanExecute().Success);
        Assert.Equal("n0,n1,n2", Names(track));
        Assert.True(command.Execute().Success);
        Assert.Equal("n2,n1,n0", Names(track));
    }

    /// <summary>
    /// Each case name selects a command in the switch below; only the empty add is a NoOp, and the
    /// rest are SoftErrors.
    /// </summary>
    public static TheoryData<string, CommandErrorType> Refusals() => new()
    {
        { "empty add", CommandErrorType.NoOp },
        { "second execute", CommandErrorType.SoftError },
        { "undo before execute", CommandErrorType.SoftError },
        { "missing item", CommandErrorType.SoftError },
        { "duplicate add", CommandErrorType.SoftError },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void RefusalsComeBackAsResultsAndLeaveTheTrackAlone(string refusal, CommandErrorType expected)
    {
        var (track, notes) = Track(2);
        // "missing item" uses the remove overload that takes a track getter and ids, given a new
        // Guid that matches nothing; the default arm is "duplicate add", which adds n0 again.
        CommandResult result = refusal switch
        {
            "empty add" => new IdentityAddCommand<CoreNote>(track, []).Execute(),
            "second execute" => ExecuteTwice(new IdentityAddCommand<CoreNote>(track, [new CoreNote("x")])),
            "undo before execute" => new IdentityAddCommand<CoreNote>(track, [new CoreNote("x")]).Undo(),
            "missing item" => new IdentityRemoveCommand<CoreNote>(() => track, [Guid.NewGuid()]).Execute(),
            _ => new IdentityAddCommand<CoreNote>(track, [notes[0]]).Execute(),
        };

        Assert.False(result.Success);
        Assert.Equal(expected, result.Error!.Type);
        // The second-execute case is skipped because its first execute really did add x.
        if (refusal != "second execute")
            Assert.Equal("n0,n1", Names(track));
    }

    private static CommandResult ExecuteTwice(Command command)
    {
        command.Execute();
        return command.Execute();
    }

    [Fact]
    public void BatchWithARefusedChildChangesNothing()
    {
        var (track, _) = Track(2);
        // The add on its own would succeed, but the remove of an unknown id refuses, and the
        // assertions below expect the whole batch to fail and x to be absent from the track.
        var batch = new BatchCommand(
        [
            new IdentityAddCommand<CoreNote>(track, [new CoreNote("x")]),
            new IdentityRemoveCommand<CoreNote>(() => track, [Guid.NewGuid()]),
        ]);

        var result = batch.Execute();

        Assert.False(result.Success);
        Assert.Equal(CommandErrorType.SoftError, result.Error!.Type);
        Assert.Equal("n0,n1", Names(track));
    }

    [Fact]
    public void NonUndoableCommandRefusesUndo()
    {
        var command = new OneWayCommand();

        Assert.True(command.Execute().Success);
        var undo = command.Undo();

        Assert.False(undo.Success);
        // A command with IsUndoable false still executes, but its undo fails with
        // CommandUndoBlockedException as the error's exception.
        Assert.IsType<CommandUndoBlockedException>(undo.Error!.Exception);
    }

    [Fact]
    public void ShadowsAreASingleLevelDeep()
    {
        var command = new ProbedCommand();

        // CanExecute succeeds without setting Applied on this instance, and because a shadow of a
        // probe throws, success also shows that the probe was not shadowed again.
        Assert.True(command.CanExecute().Success);
        Assert.False(command.Applied);
        Assert.True(command.Execute().Success);
        Assert.True(command.Applied);
    }

    /// <summary>Its probe refuses to be shadowed again, as PropertySetCommand's does.</summary>
    private sealed class ProbedCommand(bool isProbe = false) : Command
    {
        public bool Applied { get; private set; }
        protected override bool HasWork() => true;
        /// <summary>
        /// Only the original builds a probe; asking a probe for its own shadow throws
        /// NotSupportedException.
        /// </summary>
        protected override Command CreateShadowCommand() =>
            isProbe ? throw new NotSupportedException("A probe is not shadowed.") : new ProbedCommand(isProbe: true);
        protected override void DoExecute() => Applied = true;
        protected override void DoUndo() => Applied = false;
    }

    private sealed class OneWayCommand : Command
    {
        public override bool IsUndoable => false;
        protected override bool HasWork() => true;
        protected override Command CreateShadowCommand() => new OneWayCommand();
        protected override void DoExecute() { }
        protected override void DoUndo() { }
    }
}
