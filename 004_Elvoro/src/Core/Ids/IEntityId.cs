namespace Elvoro.Core.Ids;

/// <summary>
/// Contract for strongly-typed identifier values used across the core domain.
/// </summary>
public interface IEntityId
{
    /// <summary>
    /// The raw GUID value represented by this identifier.
    /// </summary>
    Guid Value { get; }
}

/// <summary>
/// Contract for strongly-typed identifiers (e.g., SceneId).
/// </summary>
/// <typeparam name="TSelf">The implementing identifier struct type.</typeparam>
public interface IEntityId<out TSelf> : IEntityId
    where TSelf : struct, IEntityId
{
    /// <summary>
    /// Creates an identifier instance from a raw GUID value.
    /// </summary>
    /// <param name="value">Raw GUID value.</param>
    /// <returns>Strongly-typed identifier instance.</returns>
    static abstract TSelf FromGuid(Guid value);
}
