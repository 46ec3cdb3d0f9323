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
   /// <summary>
   /// The typed id wraps the same Guid the base class keys equality on.
   /// </summary>
   protected CorkboardItem( TId id ) : base( id.Value )
   {
      Id = id;
   }

   public new TId Id { get; }
}
