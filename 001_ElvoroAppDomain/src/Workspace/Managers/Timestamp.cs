/*
 * Represents a grid item with a length, a color and a text label, handled as an immutable value:
 * WithLength, WithText and WithColor each return a new Timestamp with the same Id and one field
 * changed, while CloneShallow copies all four.
 */
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Composites;
using Elvoro.AppDomain.Workspace.Support.Properties;

namespace Elvoro.AppDomain.Workspace.Managers
{
   public class Timestamp : GridIdentity<TimestampId>,
      IResizable<Timestamp>, ILength, ICloneable<Timestamp>, ISpan, IUnique
   {
      public Timestamp(TimestampId id, int length, ItemColor color,
         string text) : base(id)
      {
         Color = color;
         Text = text;
         Length = length;
      }

      public ItemColor Color { get; }
      public string Text { get; }
      public Timestamp WithLength(int newLength) =>
         new(Id, newLength, Color, Text);

      /// <summary>
      /// Any length of 1 or more is accepted, with no upper limit; zero and negative lengths are
      /// refused.
      /// </summary>
      public bool AllowSize(int newLength) => newLength >= 1;
      public int Length { get; }
      public Timestamp CloneShallow() => new(Id, Length, Color, Text);
      public Timestamp WithText(string newText) => new(Id, Length, Color,
         newText);
      public Timestamp WithColor(ItemColor newColor) => new(Id, Length,
         newColor, Text);
   }
}
