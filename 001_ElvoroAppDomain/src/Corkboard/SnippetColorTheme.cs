using System.Collections.Generic;
using System.Linq;

using Elvoro.AppDomain.Workspace.Support.Properties;

namespace Elvoro.AppDomain.Corkboard;

/// <summary>
/// The Snippet short-list swatches: an ordered palette of colors offered as
/// quick picks when coloring a snippet. Purely presentational — the snippet
/// stores a plain <see cref="ItemColor"/>, so any theme renders the same data.
/// 
/// A theme is <em>seeded</em> into the project the moment it is chosen
/// (<see cref="Studio"/> is the default new-project palette; <see cref="Default"/>
/// is the vivid classic this palette replaced), and a project's seeded palette is
/// then its own: recoloring a swatch edits the project copy and is saved with it,
/// so theme changes deliberately never reach an open project.
/// </summary>
public class SnippetColorTheme
{
  /// <summary>Gets the display name (e.g. "Studio", "Forest").</summary>
  public string Name { get; }

  /// <summary>Gets the palette swatches, in display order.</summary>
  public List<ItemColor> Palette { get; }

  /// <summary>Initializes a theme from a display name and its ordered swatches.</summary>
  public SnippetColorTheme(string name, IEnumerable<ItemColor> palette)
  {
    // Name is kept exactly as given, and FindByName matches it with ordinal, case-sensitive
    // equality. A built-in theme is only found by its exact spelling, so "studio" misses and falls
    // back to Studio.
    Name = name;
    // The swatches are copied into a new list here, so a later change to the caller's sequence
    // does not reach this theme. The list itself is still mutable, so recoloring a built-in's
    // Palette in place would change that shared static instance for every later reader.
    Palette = [.. palette];
  }

  /// <summary>
  /// Finds a built-in theme by <see cref="Name"/>, falling back to
  /// <see cref="Studio"/> for null/empty/unknown names so a project is never left
  /// without a palette. (Studio is the fallback because it is the built-in
  /// recommendation for new projects.)
  /// </summary>
  public static SnippetColorTheme FindByName(string name)
    => BuiltIn.FirstOrDefault(t => t.Name == name) ?? Studio;

  /// <summary>
  /// Studio — the builtin default palette — calm, desaturated "studio"
  /// swatches for an intellectual, long-hours editing feel: muted but still
  /// distinct, so snippets stay distinguishable at a glance. This is the
  /// built-in <em>recommendation</em> for new projects, not a fixed default.
  /// </summary>
  public static readonly SnippetColorTheme Studio = new(
    name: "Studio",
    palette:
    [
      new ItemColor("#2b3a4a", "#4f6478"), // graphite blue
      new ItemColor("#8c5a44", "#b08167"), // warm clay
      new ItemColor("#55705f", "#7d9a88"), // sage
      new ItemColor("#5c4356", "#866a80"), // dusty mauve
      new ItemColor("#8a6f3c", "#b39760"), // antique gold
      new ItemColor("#3d5f61", "#648788"), // dark teal
      new ItemColor("#4a4a48", "#71716e"), // graphite
    ]);

  /// <summary>
  /// Default — the vivid, high-contrast palette — bright,
  /// fairly high-contrast primaries that render crisply and sit comfortably
  /// on the dark/neutral starter-project board backgrounds; the right choice
  /// for kids' or high-contrast tastes. Formerly the single hard-coded default.
  /// </summary>
  public static readonly SnippetColorTheme Default = new(
    name: "Default",
    palette:
    [
      new ItemColor("#2e5c8a", "#5b8ac0"), // sky navy
      new ItemColor("#a8402e", "#d06b52"), // terracotta red
      new ItemColor("#3f6b44", "#6b9a6e"), // forest
      new ItemColor("#6b3f72", "#9a6ba0"), // plum
      new ItemColor("#2e7a72", "#5baaa0"), // ocean teal
      new ItemColor("#b3792e", "#d9a560"), // ochre
      new ItemColor("#3a4048", "#626b76"), // slate
    ]);

  /// <summary>Autumn — warm harvest hues.</summary>
  public static readonly SnippetColorTheme Autumn = new(
    name: "Autumn",
    palette:
    [
      new ItemColor("#a85a1e", "#d68a42"), // amber copper
      new ItemColor("#8c3a22", "#c06a44"), // rust
      new ItemColor("#8c2a2a", "#c25a5a"), // cranberry
      new ItemColor("#a8792a", "#d6a84e"), // goldenrod
      new ItemColor("#8a4620", "#bc7444"), // cider
      new ItemColor("#6b4222", "#9a6a42"), // walnut
      new ItemColor("#99304a", "#c25e78"), // berry
    ]);

  /// <summary>Slate — cool, restrained grays and steels.</summary>
  public static readonly SnippetColorTheme Slate = new(
    name: "Slate",
    palette:
    [
      new ItemColor("#3d5a78", "#6a91b8"), // steel blue
      new ItemColor("#2e4a66", "#567ea0"), // deep navy
      new ItemColor("#46525e", "#6e7c8a"), // slate
      new ItemColor("#566470", "#7e8c98"), // storm
      new ItemColor("#38507a", "#6080ac"), // twilight
      new ItemColor("#383e46", "#5a626c"), // graphite
      new ItemColor("#4a6e86", "#78a0b8"), // dusk blue
    ]);

  /// <summary>Solar — vivid Solarized accent colors.</summary>
  public static readonly SnippetColorTheme Solar = new(
    name: "Solar",
    palette:
    [
      new ItemColor("#b58900", "#d9a82e"), // yellow
      new ItemColor("#cb4b16", "#e8763e"), // orange
      new ItemColor("#dc322f", "#ec6b68"), // red
      new ItemColor("#6c71c4", "#9a9edc"), // violet
      new ItemColor("#268bd2", "#5baae6"), // blue
      new ItemColor("#2aa198", "#5cc4ba"), // cyan
      new ItemColor("#859900", "#a8c43e"), // green
    ]);

  /// <summary>Forest — deep, earthy greens.</summary>
  public static readonly SnippetColorTheme Forest = new(
    name: "Forest",
    palette:
    [
      new ItemColor("#1a3a1a", "#2d6a2d"), // deep pine
      new ItemColor("#2d5a1b", "#4a9a2e"), // fern
      new ItemColor("#3a5f0b", "#5f9e1a"), // moss
      new ItemColor("#4a7c59", "#6ab57a"), // sage
      new ItemColor("#1f4e2e", "#2e7d4a"), // bottle green
      new ItemColor("#2e6b3e", "#46a660"), // emerald
      new ItemColor("#1b4332", "#2d6a4f"), // evergreen
    ]);

  /// <summary>Midnight — dark indigos and inks.</summary>
  public static readonly SnippetColorTheme Midnight = new(
    name: "Midnight",
    palette:
    [
      new ItemColor("#1c2340", "#363f68"), // midnight blue
      new ItemColor("#241b40", "#443266"), // imperial indigo
      new ItemColor("#2e1f4a", "#4f3a72"), // dark violet
      new ItemColor("#1a2e3a", "#33526a"), // storm teal
      new ItemColor("#201830", "#3c2e54"), // plum dark
      new ItemColor("#14203a", "#2a3c62"), // navy ink
      new ItemColor("#2a1f3a", "#4a3a60"), // grape dark
    ]);

  /// <summary>
  /// All built-in themes, in picker display order — the Studio recommendation
  /// first, then the vivid classic and the tonal families.
  /// </summary>
  public static IReadOnlyList<SnippetColorTheme> BuiltIn { get; } =
  [
    Studio, Default, Autumn, Slate, Solar, Forest, Midnight,
  ];
}
