/*
 * Wraps an IdentityTrack as a registry of entities whose names must be non-blank and, by default,
 * unique ignoring case. Lookups by id go straight to the track, and lookups by name scan its
 * items. Add, Insert and Rename share the same rules: blank names throw, and an existing name
 * throws unless the duplicate flag is set. Clone rebuilds a new set through Add, so the same rules
 * apply to the copied items.
 */
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.Support.Interfaces.BaseProperties;


namespace Elvoro.Core.Support.BaseClasses;

public sealed class NamedIdentitySet<T> where T : class, IUnique, IName
{
    public NamedIdentitySet(IdentityTrack<T> items)
    {
        // Only blank names are rejected here; duplicate names already in the supplied track are
        // accepted as given.
        if(items.Items.Any(i=>string.IsNullOrWhiteSpace(i.Name)))
            throw new ArgumentException("Entity name cannot be null", nameof(items));
        
        Track = items;
    }

    public NamedIdentitySet() : this(TrackFactory.NewIdentityStack<T>()) {}
    
    public IReadOnlyList<T> Items => Track.Items;

    private IdentityTrack<T> Track { get; }

    // ---------- identity lookups ----------
    
    public TSub Get<TSub>(Guid id) where TSub : T
    {
        var found = Track.GetById(id);

        // Throws when the id resolves to an entity of a different subtype than TSub.
        return found is TSub typed
            ? typed
            : throw new HighLevelValidateException($"Entity {id} is not of type {typeof(TSub).Name}");
    }
    
    public T Get(Guid id) => Track.GetById(id);
    public IReadOnlyList<T> Get(IReadOnlyList<Guid> id) => Track.GetItems(id);
    /// <summary>
    /// Returns the first entity in track order whose name matches ignoring case, or null, so
    /// "layer" finds "Layer".
    /// </summary>
    public T? TryGet(string name) => Items.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    // ---------- identity mutations ----------

    public bool Exists(Guid id) => Track.Contains(id);
    public bool Exists(T item) => Track.Contains(item);
    public bool Exists(string name) => Track.Items.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public void Add(T entity, bool allowDuplicateName = false)
    {
        if (string.IsNullOrWhiteSpace(entity.Name))
            throw new DomainValidationException("Entity name " + entity.Name + " cannot be empty.");

        // Because Exists ignores case, an existing "Main" blocks adding "MAIN".
        if (!allowDuplicateName && Exists(entity.Name))
            throw new DomainValidationException(typeof(T).Name + " named '" + entity.Name + "' already exists.");

        Track.Add(entity);
    }

    public void Insert(int index, T entity, bool allowDuplicateName = false)
    {
        if (string.IsNullOrWhiteSpace(entity.Name))
            throw new DomainValidationException("Entity name " + entity.Name + " cannot be empty.");

        if (!allowDuplicateName && Exists(entity.Name))
            throw new DomainValidationException(typeof(T).Name + " named '" + entity.Name + "' already exists.");

        Track.Insert(index, entity);
    }
    public void Remove(T entity) => Track.Remove(entity);
    
    /// <summary>
    /// Throws whenever any entity holds this name ignoring case, with no option to allow
    /// duplicates; it compares names only, so the entity itself being present also throws.
    /// </summary>
    public void ThrowIfNameConflictsOnUndo(T entity)
    {
        if (Exists(entity.Name))
            throw new DomainValidationException(typeof(T).Name + " named '" + entity.Name + "' already exists. Rename it to undo this removal.");
    }

    public void Shift(T startEntity, T stopEntity, int dropIndex)
    {
        // The range from startEntity to stopEntity is moved to dropIndex by the shared contiguous
        // ShiftRange routine, with identity rules supplied by the adaptor.
        DomainLogic.OrchestratorMutation.ContiguousOrchestrators.BaseContiguousOrchestrator<IdentityTrack<T>, T>.ShiftRange(Track, startEntity, stopEntity, dropIndex,
            DomainLogic.Validation.Orchestrators.ContiguousOrchestrators.Adaptors.IdentityRulesAdaptor<T>.Instance);
    }
    
    public int IndexOf(Guid id) => Track.IndexOfId(id);
    
    public void Rename(T entity, string newName, bool allowDuplicate = false)
    {
        if (!Track.Contains(entity))
            throw new DomainValidationException(typeof(T).Name + " '" + entity.Name + "' is not part of this registry.");

        if (string.IsNullOrWhiteSpace(newName))
            throw new DomainValidationException("New name " + newName + " cannot be empty.");

        // A change in case alone is ignored: renaming "main" to "Main" returns here and leaves the
        // name as "main".
        if (entity.Name.Equals(newName, StringComparison.OrdinalIgnoreCase))
            return;

        // The earlier return ensures this check cannot match the entity's own current name.
        if (!allowDuplicate && Exists(newName))
            throw new DomainValidationException(typeof(T).Name + " named '" + newName + "' already exists.");

        entity.Name = newName;
    }
    
    public IEnumerable<T> Search(string query)
    {
        return VisualCore.Presentation.NameSearch.RankMatches(Track.Items, item => item.Name, query);
    }

    // ---------- value semantics ----------
    
    public NamedIdentitySet<T> CloneShallow() => new(Track.CloneShallow());

    public NamedIdentitySet<T> Clone(Func<T, T> cloneItem, bool allowDuplicateName = false)
    {
        // Each cloned item goes through Add, so a blank name throws, and a repeated name throws
        // unless allowDuplicateName is set.
        var copy = new NamedIdentitySet<T>();

        foreach (var item in Items)
            copy.Add(cloneItem(item), allowDuplicateName);

        return copy;
    }
}
