/*
 * Gathers captured instances from every command manager the registry can reach. Managers come from
 * three sources: permanent registrations, scoped registrations that last until their returned
 * handle is disposed, and provider callbacks that are queried afresh at each enumeration.
 * EnumerateCapturedInstances walks these sources lazily in that order, skips any manager already
 * seen, and yields each manager's captured instances of the requested type.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace Elvoro.AppDomain.Project.Undo;

/// <summary>
/// Tracks the live <see cref="CommandManager"/>s that can advertise captured history.
/// </summary>
public sealed class UndoHistoryRegistry : IUndoHistoryRegistry
{
    private readonly List<CommandManager> _fixed = [];
    private readonly List<CommandManager> _scoped = [];
    private readonly List<Func<IReadOnlyList<CommandManager>>> _providers = [];

    public void Register(CommandManager manager)
    {
        ArgumentNullException.ThrowIfNull(manager);
        // Duplicates are kept in this list, and EnumerateAllManagers skips the repeats when it
        // walks the sources.
        _fixed.Add(manager);
    }

    public IDisposable RegisterScoped(CommandManager manager)
    {
        ArgumentNullException.ThrowIfNull(manager);
        _scoped.Add(manager);
        // Registering the same manager twice adds two entries, and disposing each handle removes
        // one of them through List.Remove.
        return new ScopedRegistration(this, manager);
    }

    public void RegisterProvider(Func<IReadOnlyList<CommandManager>> enumerateLiveManagers)
    {
        ArgumentNullException.ThrowIfNull(enumerateLiveManagers);
        _providers.Add(enumerateLiveManagers);
    }

    public IEnumerable<T> EnumerateCapturedInstances<T>() where T : class
    {
        // Reference equality makes a manager that is reachable from several sources, or listed
        // twice, appear only once, even if CommandManager overrides Equals.
        var seen = new HashSet<CommandManager>(ReferenceEqualityComparer.Instance);
        foreach (var manager in EnumerateAllManagers(seen))
        {
            foreach (var value in manager.EnumerateCapturedInstances<T>())
                yield return value;
        }
    }

    private IEnumerable<CommandManager> EnumerateAllManagers(HashSet<CommandManager> seen)
    {
        foreach (var manager in _fixed)
        {
            if (seen.Add(manager))
                yield return manager;
        }
        foreach (var manager in _scoped)
        {
            if (seen.Add(manager))
                yield return manager;
        }
        foreach (var provider in _providers)
        {
            // The provider runs on each enumeration, so its result reflects the managers that are
            // live at that moment.
            foreach (var manager in provider())
            {
                if (seen.Add(manager))
                    yield return manager;
            }
        }
    }

    private sealed class ScopedRegistration : IDisposable
    {
        private readonly UndoHistoryRegistry _owner;
        private readonly CommandManager _manager;
        private bool _disposed;

        public ScopedRegistration(UndoHistoryRegistry owner, CommandManager manager)
        {
            _owner = owner;
            _manager = manager;
        }

        public void Dispose()
        {
            // Repeated Dispose calls remove nothing further.
            if (_disposed)
                return;
            _disposed = true;
            _owner._scoped.Remove(_manager);
        }
    }
}
