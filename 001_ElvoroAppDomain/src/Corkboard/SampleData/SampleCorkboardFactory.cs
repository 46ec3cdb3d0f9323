using System;

using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AppDomain.Corkboard.SampleData;

/// <summary>
/// Builds sample corkboards for development and demos. No UI dependency.
/// Kept separate from the domain models so it can be deleted/replaced freely.
/// </summary>
public static class SampleCorkboardFactory
{
  /// <summary>
  /// Empty world units left between neighbouring stress-grid snippets. It is added to the fixed
  /// 160×100 snippet size to get the grid pitch.
  /// </summary>
  private const int StressCellGap = 40;

  // The snippet palette follows the active theme (Studio for samples — the builtin
  // default), so sample snippets are the same colors a project stores.
  private static ItemColor Blue => SnippetColorTheme.Studio.Palette[0];
  /// <summary>
  /// Red, Green, Purple, Orange and Teal are Studio's swatch indexes 1 to 5. The names are labels
  /// for the sample boards and do not describe the colors; index 1, for example, is warm clay.
  /// Reordering Studio's palette changes which color each sample snippet gets, and removing
  /// swatches throws IndexOutOfRange here.
  /// </summary>
  private static ItemColor Red => SnippetColorTheme.Studio.Palette[1];
  private static ItemColor Green => SnippetColorTheme.Studio.Palette[2];
  private static ItemColor Purple => SnippetColorTheme.Studio.Palette[3];
  private static ItemColor Orange => SnippetColorTheme.Studio.Palette[4];
  private static ItemColor Teal => SnippetColorTheme.Studio.Palette[5];

  /// <summary>A small, organized set of snippets — sibling subthemes under a storyline, say.</summary>
  public static CorkboardManager Create(IMutationEvents mutationEvents, ProjectQuarantine? quarantine = null)
  {
    // All six snippets share the same 160×100 size and are laid out in two rows of three. Columns
    // are 200 units apart and rows 140 apart, which leaves a 40-unit gap the same as
    // StressCellGap.
    var board = new CorkboardManager(mutationEvents, quarantine);
    board.Add(MakeSnippet("Hero's motivation", Blue, 80, 50));
    board.Add(MakeSnippet("Inciting incident", Red, 280, 50));
    board.Add(MakeSnippet("Antagonist's plan", Purple, 480, 50));
    board.Add(MakeSnippet("The turning point", Green, 80, 190));
    board.Add(MakeSnippet("Climax idea", Teal, 280, 190));
    board.Add(MakeSnippet("Theme: redemption", Orange, 480, 190));
    return board;
  }

  /// <summary>
  /// A dense grid of <paramref name="count"/> snippets used only for load/stress
  /// testing the board's zoomed-out rendering. Uses an in-memory board with no
  /// project backing.
  /// </summary>
  public static CorkboardManager CreateStress(IMutationEvents mutationEvents, int count = 50000)
  {
    var board = new CorkboardManager(mutationEvents, null);
    var colors = new[] { Blue, Red, Green, Purple, Teal, Orange };
    // The column count is rounded up from the square root so the grid comes out roughly square.
    // For example, 50000 gives 224 columns and 224 rows, the last row filled only partly. A count
    // of 0 gives 0 columns, but the loop never runs, so there is no modulo by zero.
    var columns = (int)Math.Ceiling(Math.Sqrt(count));
    const int cellW = 160 + StressCellGap;
    const int cellH = 100 + StressCellGap;
    for (var i = 0; i < count; i++)
    {
      // With pitches of 200 and 140, snippet i = 225 with 224 columns sits at x = 1×200 = 200 and
      // y = 1×140 = 140. At very large counts the products grow and could overflow int.
      var x = (i % columns) * cellW;
      var y = (i / columns) * cellH;
      // The six colors are cycled by index. With 224 columns, which is not a multiple of 6, each
      // row starts on a different color.
      var color = colors[i % colors.Length];
      board.Add(MakeSnippet($"Idea {i + 1}", color, x, y));
    }
    return board;
  }

  private static Snippet MakeSnippet(string text, ItemColor color, int worldX, int worldY) =>
    new(text, color) { Bounds = new Rect((worldX, worldY), 160, 100) };
}
