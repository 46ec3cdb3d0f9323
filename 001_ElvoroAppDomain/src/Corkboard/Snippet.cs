using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Core.Ids;

namespace Elvoro.AppDomain.Corkboard;

/// <summary>
///   Standalone corkboard snippet. A snippet is either ordinary text or an image
///   (the snippet <em>is</em> the image).
/// </summary>
public sealed class Snippet( SnippetId id, string text, ItemColor color )
   : CorkboardItem<SnippetId>( id )
{
   public Snippet( string text, ItemColor color ) : this( SnippetId.New(), text, color )
   {
   }

   /// <summary>
   ///   An image snippet: no text, filling its snippet rectangle. <paramref name="color"/> is the
   ///   picture's border colour.
   /// </summary>
   public static Snippet CreateImage( ImageAsset image, ItemColor color )
   {
      // Text is empty so that an image snippet keeps the rule that a snippet with an image has
      // empty text.
      return new Snippet( string.Empty, color ) { Image = image };
   }

   public string Text { get; set; } = text;
   public ItemColor Color { get; set; } = color;

   /// <summary>
   ///   The image this snippet displays, or <c>null</c> for a text snippet. When set, the snippet's
   ///   <see cref="Text"/> is empty.
   /// </summary>
   public ImageAsset Image { get; set; }

   /// <summary>
   /// Decided by Image alone; Text is not checked, so setting Text on an image snippet does not
   /// change this.
   /// </summary>
   public bool IsImage => Image is not null;

   /// <summary>
   ///   Stacking order — the snippet's <em>z-index</em> (lowest at the back, highest on top).
   /// </summary>
   public long ZIndex { get; set; }

   /// <summary>
   ///   A working copy for editing, keeping <see cref="CorkboardItem{TId}.Id"/> (the same
   ///   entity) so descriptors stay resolvable.
   /// </summary>
   public Snippet CloneShallow()
   {
      // Passes the existing Id rather than calling the public two-argument constructor, which
      // would mint a new SnippetId.
      return new Snippet( Id, Text, Color )
      {
         Bounds = Bounds,
         NextBounds = NextBounds,
         Image = Image, // the bitmap/data is immutable and shared
         ZIndex = ZIndex,
      };
   }
}
