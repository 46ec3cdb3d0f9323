/*
 * Gives entities equality and hashing based solely on their Guid Id. TSelf keeps Equals typed to
 * the concrete entity type. The two-parameter form adds a strongly typed Id that hides the Guid
 * one, while equality keeps using the Guid.
 */
using System;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Interfaces.BaseProperties;


namespace Elvoro.Core.Support.BaseClasses;

public abstract class Identity<TSelf> : IUnique<TSelf>
    where TSelf : Identity<TSelf>
{
    protected Identity(Guid id)
    {
        Id = id;
    }
    
    public Guid Id { get; }

    public bool Equals(TSelf? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return Id.Equals(other.Id);
    }

    /// <summary>
    /// An object of a different type is never equal, even when it carries the same Guid.
    /// </summary>
    public override bool Equals(object? obj) => obj is TSelf other && Equals(other);

    public override int GetHashCode() => Id.GetHashCode();
}

public abstract class Identity<TSelf, TId> : Identity<TSelf>
    where TSelf : Identity<TSelf, TId>
    where TId : struct, IEntityId
{
    /// <summary>
    /// The typed id wraps the same Guid the base class keys equality on.
    /// </summary>
    protected Identity(TId id) : base(id.Value)
    {
        Id = id;
    }

    public new TId Id { get; }
}
