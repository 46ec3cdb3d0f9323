using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.VisualCore.Library.Graph;

namespace Elvoro.AppDomain.Library.Graph;

/// <summary>One user-saved trait filter preset.</summary>
public sealed class TraitFilterPreset : IUnique
{
    /// <summary>Creates a saved preset from already topology-committed filter criteria.</summary>
    public TraitFilterPreset(
        Guid id,
        string name,
        IReadOnlyList<TraitFilterCriterion> criteria,
        bool sortByConnectedness)
    {
        // A preset needs a non-empty id because the registry finds, removes and refreshes presets
        // by id alone.
        if (id == Guid.Empty)
            throw new ArgumentException("Preset id must not be empty.", nameof(id));
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Preset name must not be blank.", nameof(name));
        ArgumentNullException.ThrowIfNull(criteria);
        Id = id;
        // The name is stored trimmed, so "  Foes " is kept as "Foes".
        Name = name.Trim();
        // The criteria list is kept as given, not copied; changes to it by the caller show through
        // the preset.
        Criteria = criteria;
        SortByConnectedness = sortByConnectedness;
    }

    /// <summary>The stable id that confirm-time topology validation refreshes to a path.</summary>
    public Guid Id { get; }

    /// <summary>The preset's display name.</summary>
    public string Name { get; }

    /// <summary>The saved multi-criterion tag filter.</summary>
    public IReadOnlyList<TraitFilterCriterion> Criteria { get; }

    /// <summary>When true, the preset sorts Map results by trait-link degree.</summary>
    public bool SortByConnectedness { get; }
}

/// <summary>Root-owned preset store; UI browsing and editing serialize over this state.</summary>
public sealed class TraitFilterPresetRegistry
{
    private readonly List<TraitFilterPreset> _presets = new();

    /// <summary>All saved presets in root order.</summary>
    public IReadOnlyList<TraitFilterPreset> Presets => _presets;

    /// <summary>Finds a preset by stable id.</summary>
    public TraitFilterPreset? FindById(Guid id) =>
        _presets.FirstOrDefault(preset => preset.Id == id);

    /// <summary>Adds a new preset. Duplicate ids are rejected so confirm can refresh topology by id alone.</summary>
    public void Add(TraitFilterPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        // Linear scan over all presets; ids must stay unique for FindById and RemoveAt to hit the
        // intended entry.
        if (FindById(preset.Id) is not null)
            throw new DomainValidationException($"A trait filter preset with id '{preset.Id}' is already saved.");
        _presets.Add(preset);
    }

    /// <summary>Removes one preset and returns its root index for undo re-insert.</summary>
    public void RemoveAt(Guid id, out int index)
    {
        // An unknown id leaves the list unchanged and reports index -1, which the caller must not
        // treat as a removed position.
        index = _presets.FindIndex(preset => preset.Id == id);
        if (index < 0)
            return;
        _presets.RemoveAt(index);
    }

    /// <summary>Re-inserts a preset at its captured root index during undo.</summary>
    public void Insert(int index, TraitFilterPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        // The index is clamped, so a stale undo position such as 7 on a list of 3 inserts at the
        // end instead of throwing.
        _presets.Insert(Math.Clamp(index, 0, _presets.Count), preset);
    }

    /// <summary>Replaces the preset list from a restored project root.</summary>
    public void LoadPresets(IEnumerable<TraitFilterPreset> presets)
    {
        ArgumentNullException.ThrowIfNull(presets);
        // LoadPresets does no duplicate-id check, unlike Add, so restored data is taken as it
        // stands.
        _presets.Clear();
        _presets.AddRange(presets);
    }

    /// <summary>Creates an independent shell for two-phase persistence commit.</summary>
    public TraitFilterPresetRegistry CloneShallow()
    {
        // Only the list is new; the presets are the same instances, which is safe to share because
        // a preset's properties cannot be reassigned.
        var clone = new TraitFilterPresetRegistry();
        clone.LoadPresets(_presets);
        return clone;
    }
}
