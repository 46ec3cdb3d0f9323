/*
 * Tags desktop controls with tour ids through an attached property and locates a tagged control
 * for a cue. Find walks the visual descendants of a root, not the root itself, in tree order. It
 * returns the first effectively visible control whose id contains the cue as a whole,
 * case-sensitive token.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace Elvoro.AvaloniaUI.Guidance;

/// <summary>
/// Attached id for tour-visible desktop controls. Values are space-separated so one
/// control can answer to both a stable guide id and a generic command cue.
/// </summary>
public static class TourAnchors
{
    public static readonly AttachedProperty<string?> IdProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>("Id", typeof(TourAnchors));

    public static void SetId(Control control, string? value)
    {
        ArgumentNullException.ThrowIfNull(control);
        control.SetValue(IdProperty, value);
    }

    public static string? GetId(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        return control.GetValue(IdProperty);
    }

    /// <summary>
    /// Returns null for a blank cue. Hidden controls are skipped, so a collapsed control with the
    /// same id cannot win over a visible one.
    /// </summary>
    public static Control? Find(Visual root, string cueId)
    {
        ArgumentNullException.ThrowIfNull(root);
        if (string.IsNullOrWhiteSpace(cueId)) return null;

        return root.GetVisualDescendants()
            .OfType<Control>()
            .FirstOrDefault(descendant => descendant.IsEffectivelyVisible && MatchesCue(descendant, cueId));
    }

    private static bool MatchesCue(Control control, string cueId)
    {
        var value = GetId(control);
        if (string.IsNullOrWhiteSpace(value)) return false;

        // Tokens are compared whole and ordinally: an id "chart export" matches cue "export" but
        // not "Export", "exp" or "chart export".
        foreach (var token in value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.Equals(token, cueId, StringComparison.Ordinal)) return true;
        }
        return false;
    }
}
