using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using Elvoro.AppDomain.Settings;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Support.Enums;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.AppDomain.Project;

/// <summary>
/// One undo history: runs commands, keeps the executed ones for undo and the undone ones for redo,
/// and publishes each committed change set to the project's <see cref="IMutationEvents"/>. A command
/// that faults (throws past its own classification, or reports an invariant failure) puts the
/// project in quarantine, and a quarantined project refuses every further command.
/// </summary>
public sealed class CommandManager
{
    /// <summary>
    /// Sequence numbers are drawn from one counter shared by every history, so entries of different
    /// histories can be ordered against each other (see <see cref="IsMoreRecent"/>).
    /// </summary>
    private static long _lastSequence;

    private readonly IMutationEvents _mutationEvents;
    private readonly ProjectQuarantine _quarantine;

    /// <summary>Executed entries; the last one is undone next.</summary>
    private readonly List<HistoryEntry> _undo = [];

    /// <summary>Undone entries; the last one is redone next.</summary>
    private readonly List<HistoryEntry> _redo = [];

    public CommandManager(IMutationEvents mutationEvents, ProjectQuarantine quarantine)
    {
        _mutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
        _quarantine = quarantine ?? throw new ArgumentNullException(nameof(quarantine));
    }

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    public int UndoCount => _undo.Count;

    /// <summary>Sequence of the entry <see cref="Undo"/> would reverse, or null when there is none.</summary>
    public long? NextUndoSequence => _undo.Count > 0 ? _undo[^1].Sequence : null;

    /// <summary>Sequence of the entry <see cref="Redo"/> would repeat, or null when there is none.</summary>
    public long? NextRedoSequence => _redo.Count > 0 ? _redo[^1].Sequence : null;

    public string? NextUndoLabel => _undo.Count > 0 ? _undo[^1].Label : null;

    public string? NextRedoLabel => _redo.Count > 0 ? _redo[^1].Label : null;

    /// <summary>Labels of the undo entries (the command's type where it has none), the next one to undo first.</summary>
    public IReadOnlyList<string> UndoHistory => _undo.Select(NameOf).Reverse().ToList();

    /// <summary>Labels of the redo entries (the command's type where it has none), the next one to redo first.</summary>
    public IReadOnlyList<string> RedoHistory => _redo.Select(NameOf).Reverse().ToList();

    /// <summary>
    /// Whether <paramref name="candidate"/> was executed after <paramref name="other"/>. A missing
    /// candidate is never more recent; a present candidate is more recent than a missing other.
    /// </summary>
    public static bool IsMoreRecent(long? candidate, long? other) =>
        candidate is { } value && (other is not { } otherValue || value > otherValue);

    /// <summary>
    /// Whether <paramref name="candidate"/> was first executed before <paramref name="other"/>, so it
    /// is redone first. A missing candidate is never earlier; a present one is earlier than a missing
    /// other.
    /// </summary>
    public static bool IsEarlier(long? candidate, long? other) =>
        candidate is { } value && (other is not { } otherValue || value < otherValue);

    /// <summary>
    /// Runs the command. On success an undoable command becomes the next undo entry and the redo
    /// entries are dropped; the command's change set is published either way.
    /// </summary>
    public CommandResult Execute(Command command)
    {
        ArgumentNullException.ThrowIfNull(command);
        CommandResult result = Run(command, static c => c.Execute());
        if (!result.Success)
            return result;

        if (command.IsUndoable)
        {
            _undo.Add(new HistoryEntry(command, Interlocked.Increment(ref _lastSequence), command.DisplayLabel));
            _redo.Clear();
        }

        _mutationEvents.Publish(command.DescribeChanges());
        return result;
    }

    /// <summary>
    /// Runs the command and publishes its change set without recording it: for live edits whose final
    /// value is committed by a separate, recorded command.
    /// </summary>
    public CommandResult ExecuteTransient(Command command)
    {
        ArgumentNullException.ThrowIfNull(command);
        CommandResult result = Run(command, static c => c.Execute());
        if (result.Success)
            _mutationEvents.Publish(command.DescribeChanges());
        return result;
    }

    /// <summary>
    /// Reverses the most recent entry and moves it to the redo entries. With nothing to undo the
    /// result is a no-op. A failed undo leaves the entry where it was.
    /// </summary>
    public CommandResult Undo()
    {
        if (_undo.Count == 0)
            return CommandResult.NoOp();

        HistoryEntry entry = _undo[^1];
        CommandResult result = Run(entry.Command, static c => c.Undo());
        if (!result.Success)
            return result;

        _undo.RemoveAt(_undo.Count - 1);
        _redo.Add(entry);
        _mutationEvents.Publish(entry.Command.DescribeChanges());
        return result;
    }

    /// <summary>
    /// Executes the most recently undone entry again; it keeps its original sequence, so histories
    /// still order it where it first ran.
    /// </summary>
    public CommandResult Redo()
    {
        if (_redo.Count == 0)
            return CommandResult.NoOp();

        HistoryEntry entry = _redo[^1];
        CommandResult result = Run(entry.Command, static c => c.Execute());
        if (!result.Success)
            return result;

        _redo.RemoveAt(_redo.Count - 1);
        _undo.Add(entry);
        _mutationEvents.Publish(entry.Command.DescribeChanges());
        return result;
    }

    /// <summary>
    /// Every distinct object of type <typeparamref name="T"/> held by an undo or redo entry: the
    /// commands' own fields, their child commands, collections and captured closures. Other objects
    /// a command refers to are tested but not searched.
    /// </summary>
    public IEnumerable<T> EnumerateCapturedInstances<T>() where T : class
    {
        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var found = new List<T>();
        foreach (HistoryEntry entry in _undo.Concat(_redo))
            Collect(entry.Command, visited, found);
        return found;
    }

    private CommandResult Run(Command command, Func<Command, CommandResult> step)
    {
        if (_quarantine.IsQuarantined)
            return CommandResult.SoftFail(new CommandPreconditionException("The project is quarantined; no further commands run."));

        CommandResult result;
        try
        {
            result = step(command);
        }
        catch (Exception fault)
        {
            // A throw that the command did not classify is a fault, not a refusal.
            _quarantine.Enter(command.GetType().Name, fault, CommandErrorType.InvariantError);
            return CommandResult.InvariantFail(fault);
        }

        if (result.Error is { Type: CommandErrorType.InvariantError } error)
            _quarantine.Enter(command.GetType().Name, error.Exception ?? new InvalidOperationException(error.Message), error.Type);

        return result;
    }

    private static string NameOf(HistoryEntry entry) => entry.Label ?? entry.Command.GetType().Name;

    private static void Collect<T>(object? value, HashSet<object> visited, List<T> found) where T : class
    {
        if (value is null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum)
            return;
        if (!value.GetType().IsValueType && !visited.Add(value))
            return;

        if (value is T match && !found.Contains(match, ReferenceEqualityComparer.Instance))
            found.Add(match);

        if (value is Delegate @delegate)
        {
            foreach (Delegate single in @delegate.GetInvocationList())
                Collect(single.Target, visited, found);
            return;
        }

        if (value is IEnumerable items && IsCollection(value.GetType()))
        {
            foreach (object? item in items)
                Collect(item, visited, found);
            return;
        }

        // Only commands, closures and tuples are searched field by field; any other object is a
        // model object whose own references are live state, not captured history.
        if (value is Command || IsClosure(value.GetType()) || IsTuple(value.GetType()))
        {
            for (Type? type = value.GetType(); type is not null && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    Collect(field.GetValue(value), visited, found);
            }
        }
    }

    private static bool IsCollection(Type type) =>
        type.IsArray
        || (type.IsGenericType && type.Namespace is "System.Collections.Generic" or "System.Collections.Immutable" or "System.Collections.ObjectModel");

    private static bool IsClosure(Type type) =>
        type.IsDefined(typeof(CompilerGeneratedAttribute), false) || type.Name.Contains("<>", StringComparison.Ordinal);

    private static bool IsTuple(Type type) =>
        type.IsGenericType && type.FullName is { } name && (name.StartsWith("System.ValueTuple", StringComparison.Ordinal) || name.StartsWith("System.Tuple", StringComparison.Ordinal));

    private sealed record HistoryEntry(Command Command, long Sequence, string? Label);
}

/// <summary>
/// What put a project in quarantine: the command type or external source, the fault, and how it was
/// classified.
/// </summary>
public sealed record CommandQuarantineInfo(string CommandType, Exception? Cause, CommandErrorType ErrorType);
