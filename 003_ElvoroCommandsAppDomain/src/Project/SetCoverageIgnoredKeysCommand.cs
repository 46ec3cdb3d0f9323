using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Project;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Project;

/// <summary>
/// Replaces the project's coverage-ignored routing keys as one undoable write. The supplied
/// keys are the whole set for the edit; an empty set clears every ignore.
/// </summary>
public sealed class SetCoverageIgnoredKeysCommand : Command
{
    private readonly Func<ProjectManager> _resolveProject;
    /// <summary>
    /// Starts empty and is overwritten at admission with a snapshot of the current keys, which undo
    /// writes back in full.
    /// </summary>
    private string[] _originalKeys = Array.Empty<string>();
    private readonly string[] _newKeys;

    /// <summary>
    /// Creates the command from the current application project.
    /// </summary>
    /// <param name="resolveProject">The application project whose ignore list is edited.</param>
    /// <param name="keys">The complete replacement set of coverage-ignored routing keys.</param>
    /// <exception cref="ArgumentNullException"><paramref name="resolveProject"/> or <paramref name="keys"/> is null.</exception>
    /// <exception cref="ArgumentException">Any supplied key is null, empty, or whitespace.</exception>
    public SetCoverageIgnoredKeysCommand(Func<ProjectManager> resolveProject, IEnumerable<string> keys)
    {
        ArgumentNullException.ThrowIfNull(resolveProject);
        ArgumentNullException.ThrowIfNull(keys);

        _resolveProject = resolveProject;
        // Normalized once here so HasWork compares against a sorted, deduplicated set regardless
        // of the caller's order.
        _newKeys = Normalize(keys);
    }
    /// <summary>
    /// Creates a focused command from a project, kept for callers that already
    /// hold the project instance.
    /// </summary>
    /// <param name="project">The application project whose ignore list is edited.</param>
    /// <param name="keys">The complete replacement set of coverage-ignored routing keys.</param>
    /// <exception cref="ArgumentNullException"><paramref name="keys"/> is null.</exception>
    /// <exception cref="ArgumentException">Any supplied key is null, empty, or whitespace.</exception>
    public SetCoverageIgnoredKeysCommand(ProjectManager project, IEnumerable<string> keys)
        : this(() => project, keys)
    {
    }

    public override ChangeSet DescribeChanges() => ChangeSet.Create(EntityKinds.Project, ChangeAspects.Metadata);

    protected override void ValidateAdmission()
    {
        _originalKeys = _resolveProject().CoverageIgnoredKeys.ToArray();
    }

    protected override bool HasWork()
    {
        // This is an ordinal, order-sensitive sequence comparison. The new keys are always sorted,
        // so a differently ordered current list counts as a change even with the same members.
        return !_originalKeys.SequenceEqual(_newKeys, StringComparer.Ordinal);
    }

    protected override void DoExecute()
    {
        _resolveProject().ReplaceCoverageIgnoredKeys(_newKeys);
    }

    protected override void DoUndo()
    {
        _resolveProject().ReplaceCoverageIgnoredKeys(_originalKeys);
    }

    protected override Command CreateShadowCommand()
    {
        var source = _resolveProject();
        var shadow = new ProjectManager(source.MutationEvents);
        // Only the ignore list is copied into the sandbox, since that is all this command touches.
        shadow.ReplaceCoverageIgnoredKeys(source.CoverageIgnoredKeys);

        ProjectManager Sandbox() => shadow;
        // The already-normalized keys are passed on, and normalizing them again gives the same
        // array.
        return new SetCoverageIgnoredKeysCommand(Sandbox, _newKeys);
    }

    /// <summary>
    /// Normalizes the incoming command state into a deterministic collection.
    /// </summary>
    private static string[] Normalize(IEnumerable<string> keys)
    {
        // A SortedSet with ordinal comparison removes exact duplicates and fixes the order.
        // "b","a","a" becomes "a","b", while "A" and "a" stay distinct.
        var normalized = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var key in keys)
        {
            // Any blank key rejects the whole set, so no partially normalized command is ever
            // built.
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("Coverage ignore keys cannot be blank.", nameof(keys));
            }

            normalized.Add(key);
        }

        return normalized.ToArray();
    }

    public override string DisplayLabel => "Set coverage ignores";
}
