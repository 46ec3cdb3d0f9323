/*
 * A named trait key with an id and placeholder text, used as the items of trait key folders.
 * CloneDeep returns the same instance, so deep-cloned folder trees share their keys, while
 * CloneShallow makes a new object with the same id, name and placeholder.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Library.Tags.TagItems;

public sealed class TraitKey :
    Identity<TraitKey, TraitKeyId>,
    IName,
    IRecyclable,
    ITraitKeyItem<TraitKey>
{
    public TraitKey(
        TraitKeyId id,
        string name,
        string placeholderText) : base(id)
    {
        // Rejects null, empty and whitespace-only names at construction.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("TraitKey name cannot be empty.", nameof(name));
        }

        Name            = name;
        PlaceholderText = placeholderText;
    }

    /// <summary>
    /// Creates a key with a fresh id and an empty placeholder.
    /// </summary>
    public TraitKey(string name) : this(TraitKeyId.New(), name, string.Empty) { }
    
    public string PlaceholderText { get; set; }
    public string Name            { get; set; }

    /// <summary>
    /// Returns this rather than a copy, so deep clones reference the original key.
    /// </summary>
    public TraitKey CloneDeep() => this;
    
    public TraitKey CloneShallow() => new(Id, Name, PlaceholderText);
    
    ITraitKeyItem ITraitKeyItem.CloneDeep() => this;
}
