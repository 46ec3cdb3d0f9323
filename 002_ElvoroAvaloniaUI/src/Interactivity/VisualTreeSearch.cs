using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;

namespace Elvoro.AvaloniaUI.Interactivity;

/// <summary>
/// The visual-tree walks the UI-side services kept rewriting per site, pulled out into one place: each walks the visual parents from the given source upwards.
/// </summary>
public static class VisualTreeSearch
{
    public static T? FindAncestorDataContext<T>(object? source)
        where T : class
    {
        return FindAncestorDataContext<T>(source, _ => true);
    }

    public static T? FindAncestorDataContext<T>(object? source, Func<T, bool> match)
        where T : class
    {
        // A non-Visual source, including null, ends the walk immediately and returns null. The
        // source itself is checked first.
        for (var current = source as Visual; current is not null; current = current.GetVisualParent())
        {
            // Every visual level has its own DataContext, so inherited contexts match again at
            // each level; the nearest one that passes the filter wins.
            if (current is StyledElement { DataContext: T context } && match(context))
            {
                return context;
            }
        }

        return null;
    }

    /// <summary>
    /// The first visual ancestor (the source itself included) of the requested type that the optional filter accepts.
    /// </summary>
    public static T? FindAncestor<T>(object? source, Func<T, bool>? match = null)
        where T : Visual
    {
        for (var current = source as Visual; current is not null; current = current.GetVisualParent())
        {
            if (current is T typed && (match is null || match(typed)))
            {
                return typed;
            }
        }

        return null;
    }

    /// <summary>
    /// The source itself is tested before its parents; a null or non-Visual source is false.
    /// </summary>
    public static bool AncestorMatches(object? source, Func<Visual, bool> predicate)
    {
        for (var current = source as Visual; current is not null; current = current.GetVisualParent())
        {
            if (predicate(current))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Focus and select the first visible text box with the given name bound to the given data context; does nothing when none is found.
    /// </summary>
    public static void FocusNamedBox(Visual container, string name, object dataContext)
    {
        // The search is depth-first through the whole subtree. Only the text box's own IsVisible
        // is checked, so a box inside a hidden parent can still match.
        foreach (Visual descendant in container.GetVisualDescendants())
        {
            if (descendant is TextBox box && box.Name == name
                && ReferenceEquals(box.DataContext, dataContext) && box.IsVisible)
            {
                box.Focus();
                box.SelectAll();
                return;
            }
        }
    }
}
