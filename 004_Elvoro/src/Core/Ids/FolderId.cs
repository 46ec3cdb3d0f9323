using System;
using System.Text.Json.Serialization;

namespace Elvoro.Core.Ids;

/// <summary>
/// Strongly-typed identifier for folders (traits, scenes, tags, trait folders, trait key folders).
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<FolderId>))]
public readonly record struct FolderId(Guid Value) : IEntityId<FolderId>
{
    /// <summary>
    /// None wraps Guid.Empty and equals default(FolderId).
    /// </summary>
    public static readonly FolderId None = new(Guid.Empty);

    /// <summary>
    /// FromGuid and the constructor do not reject Guid.Empty, so passing it yields None.
    /// </summary>
    public static FolderId New() => new(Guid.NewGuid());
    public static FolderId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Comparison uses the GUID value alone; sort order carries no meaning beyond that.
    /// </summary>
    public int CompareTo(FolderId other) => Value.CompareTo(other.Value);
    /// <summary>
    /// Prints only the GUID in its default hyphenated form, without the type name that a record
    /// would otherwise print.
    /// </summary>
    public override string ToString() => Value.ToString();
}

/// <summary>
/// Type-safe wrapper for folders in the Scenes category.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<SceneFolderId>))]
public readonly record struct SceneFolderId(Guid Value) : IEntityId<SceneFolderId>
{
    /// <summary>
    /// A SceneFolderId is a separate type from FolderId, so the two never compare equal even with
    /// the same GUID.
    /// </summary>
    public static readonly SceneFolderId None = new(Guid.Empty);

    public static SceneFolderId New() => new(Guid.NewGuid());
    public static SceneFolderId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Ordering comes from the wrapped GUID.
    /// </summary>
    public int CompareTo(SceneFolderId other) => Value.CompareTo(other.Value);
    public override string ToString() => Value.ToString();
}

/// <summary>
/// Type-safe wrapper for folders in the Tags category.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<TagFolderId>))]
public readonly record struct TagFolderId(Guid Value) : IEntityId<TagFolderId>
{
    /// <summary>
    /// None wraps Guid.Empty, the same as default(TagFolderId).
    /// </summary>
    public static readonly TagFolderId None = new(Guid.Empty);

    public static TagFolderId New() => new(Guid.NewGuid());
    public static TagFolderId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Ordering comes from the wrapped GUID.
    /// </summary>
    public int CompareTo(TagFolderId other) => Value.CompareTo(other.Value);
    public override string ToString() => Value.ToString();
}

/// <summary>
/// Type-safe wrapper for folders in the Trait Categories category.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<TraitFolderId>))]
public readonly record struct TraitFolderId(Guid Value) : IEntityId<TraitFolderId>
{
    /// <summary>
    /// None wraps Guid.Empty, the same as default(TraitFolderId).
    /// </summary>
    public static readonly TraitFolderId None = new(Guid.Empty);

    public static TraitFolderId New() => new(Guid.NewGuid());
    public static TraitFolderId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Ordering comes from the wrapped GUID.
    /// </summary>
    public int CompareTo(TraitFolderId other) => Value.CompareTo(other.Value);
    public override string ToString() => Value.ToString();
}

/// <summary>
/// Type-safe wrapper for folders in the Trait Keys (sub-folders) category.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<TraitKeyFolderId>))]
public readonly record struct TraitKeyFolderId(Guid Value) : IEntityId<TraitKeyFolderId>
{
    /// <summary>
    /// None wraps Guid.Empty, the same as default(TraitKeyFolderId).
    /// </summary>
    public static readonly TraitKeyFolderId None = new(Guid.Empty);

    public static TraitKeyFolderId New() => new(Guid.NewGuid());
    public static TraitKeyFolderId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Ordering comes from the wrapped GUID.
    /// </summary>
    public int CompareTo(TraitKeyFolderId other) => Value.CompareTo(other.Value);
    public override string ToString() => Value.ToString();
}
