/*
 * Gives grid objects a Guid identity plus their current and next bounding rectangles. SweptBounds
 * is the area covered across both; when Bounds is still the default Rect, only NextBounds is used
 * so the default value is not merged in.
 */
using System;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Core.Support.BaseClasses;

public abstract class GridIdentity : Identity<GridIdentity>
{
    protected GridIdentity(Guid id) : base(id)
    {
    }
    
    public Rect Bounds { get; set; }
    public Rect NextBounds { get; set; }
    
    public Rect SweptBounds =>
        Bounds == new Rect()
            ? NextBounds
            : Bounds.Union(NextBounds);
  
}

public abstract class GridIdentity<TId> : GridIdentity
    where TId : struct, IEntityId
{
    protected GridIdentity(TId id) : base(id.Value)
    {
        Id = id;
    }

    public new TId Id { get; }
}
