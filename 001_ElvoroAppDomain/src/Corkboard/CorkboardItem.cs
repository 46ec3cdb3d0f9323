using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;

namespace Elvoro.AppDomain.Corkboard;

public abstract class CorkboardItem : GridIdentity
{
   protected CorkboardItem( Guid id ) : base( id )
   {
   }
}

/// <summary>
/// The typed Id sits beside the Guid identity held by the base class.
/// </summary>
public abstract class CorkboardItem<TId> : CorkboardItem where TId : struct, IEntityId
{
   public TId Id { get; }
}
