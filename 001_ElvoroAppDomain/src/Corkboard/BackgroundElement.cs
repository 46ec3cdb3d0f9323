using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AppDomain.Corkboard;

/// <summary>
///   The nature of a corkboard background element.
/// </summary>
public enum CorkboardBackgroundElementKind
{
   Frame,
   Label,
   CodeSymbol,
   /// <summary>
   /// Label is the only kind that gets its own default style in DefaultFor; adding a kind here
   /// leaves it on Default unless that method is changed.
   /// </summary>
   Named,
}

/// <summary>How a background text element's paragraphs are horizontally aligned within its bounds.</summary>
public enum CorkboardTextAlignment
{
   Left,
   Center,
   Right,
   Justify,
}

/// <summary>
///   The look of one background text element: font size, weight, alignment and italics.
/// </summary>
public readonly record struct CorkboardBackgroundTextStyle( int FontSize, bool Bold, CorkboardTextAlignment Alignment, bool Italic = false )
{
   /// <summary>
   ///   The startup look: size 18, left aligned, not bold.
   /// </summary>
   public static CorkboardBackgroundTextStyle Default { get; } = new( 18, Bold: false, CorkboardTextAlignment.Left );

   /// <summary>
   ///   The <i>default flavor</i> for a kind of background element: a Label starts centered;
   ///   every other kind takes <see cref="Default"/>.
   /// </summary>
   public static CorkboardBackgroundTextStyle DefaultFor( CorkboardBackgroundElementKind kind )
   {
      // Label differs from Default only in being centered; size 18 and not bold must be kept in
      // step with Default by hand.
      return kind == CorkboardBackgroundElementKind.Label
         ? new CorkboardBackgroundTextStyle( 18, Bold: false, CorkboardTextAlignment.Center )
         : Default;
   }
}

/// <summary>
///   A corkboard background element: its kind, text, placement, colour and text style.
/// </summary>
public sealed class CorkboardBackgroundElement : CorkboardItem
{
   public CorkboardBackgroundElement( Guid id,
                                      CorkboardBackgroundElementKind kind,
                                      string text,
                                      Rect bounds,
                                      ItemColor? color = null,
                                      CorkboardBackgroundTextStyle? textStyle = null ) : base( id )
   {
      Kind = kind;
      Text = text;
      Bounds = bounds;
      // A null colour falls back to the studio theme's first palette entry, not to the manager's
      // active theme.
      Color = color ?? SnippetColorTheme.Studio.Palette[0];
      // Only a null style takes the kind's default; an explicitly passed style is kept as given,
      // even for a Label.
      TextStyle = textStyle ?? CorkboardBackgroundTextStyle.DefaultFor( kind );
   }

   public CorkboardBackgroundElement( CorkboardBackgroundElementKind kind,
                                      string text,
                                      Rect bounds,
                                      ItemColor? color = null,
                                      CorkboardBackgroundTextStyle? textStyle = null ) : this( Guid.NewGuid(), kind, text, bounds, color, textStyle )
   {
   }

   /// <summary>Authored content class.</summary>
   public CorkboardBackgroundElementKind Kind { get; }

   /// <summary>Authored content — for text elements the paragraph source the client lays out.</summary>
   public string Text { get; set; }

   /// <summary>
   ///   Palette color; defaults to the first colour of the studio theme.
   /// </summary>
   public ItemColor Color { get; set; }

   /// <summary>
   ///   The element's text look; defaults to <see cref="CorkboardBackgroundTextStyle.DefaultFor"/> its kind.
   /// </summary>
   public CorkboardBackgroundTextStyle TextStyle { get; set; }

   /// <summary>
   ///   A working copy for editing, keeping the element's Id (its
   ///   stable identity).
   /// </summary>
   public CorkboardBackgroundElement Clone()
   {
      // Text style is passed explicitly, so a clone keeps an edited style rather than resetting to
      // its kind's default.
      return new CorkboardBackgroundElement( Id, Kind, Text, Bounds, Color, TextStyle );
   }
}
