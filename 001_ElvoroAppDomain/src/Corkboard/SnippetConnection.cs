/*
 * Links two snippets under a typed id; both ends are fixed once built, and the short constructor
 * makes a new id.
 */
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;

namespace Elvoro.AppDomain.Corkboard;

public sealed class SnippetConnection( SnippetConnectionId id, Snippet from, Snippet to ) : Identity<SnippetConnection, SnippetConnectionId>( id )
{
   public SnippetConnection( Snippet from, Snippet to ) : this( SnippetConnectionId.New(), from, to )
   {
   }

   public Snippet From { get; } = from;
   public Snippet To { get; } = to;
}
