namespace Elvoro.Core.Support.Interfaces.BaseProperties;

/// <summary>
/// Defines an entity with a mandatory, immutable, and globally unique identifier.
/// All implementers MUST ensure the 'Id' property reflects a Guid that is unique within the application's context.
/// </summary>
public interface IUnique
{
    /// <summary>
    /// The globally unique and immutable identifier for this entity.
    /// </summary>
    public Guid Id { get; }
}
