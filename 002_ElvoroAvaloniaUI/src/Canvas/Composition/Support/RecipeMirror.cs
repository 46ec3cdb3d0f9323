/*
 * Keeps transition recipes by id and answers layout queries with the animated, final or committed
 * rectangle for an item. Set replaces any recipe with the same id, so the latest one wins.
 */
using System;
using System.Collections.Generic;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Canvas.Composition.Support;

internal sealed class RecipeMirror
{
    [AuditedCacheExemption("UI-side recipe mirror, cleared+rebuilt on every layout batch (snap-and-replace); prunes with the batch, cannot leak.")]
    private readonly Dictionary<Guid, TransitionRecipe> _recipes = new();

    public int Count => _recipes.Count;

    public void Clear() => _recipes.Clear();

    public void Set(TransitionRecipe recipe) => _recipes[recipe.Id] = recipe;

    public bool Contains(Guid id) => _recipes.ContainsKey(id);

    /// <summary>
    /// Evaluates the recipe at nowTicks for the in-flight bounds; an id with no recipe falls back
    /// to the committed rectangle.
    /// </summary>
    public Rect Resolve(Guid id, Rect committed, long nowTicks)
        => _recipes.TryGetValue(id, out var recipe)
            ? TransitionRecipe.Evaluate(recipe, nowTicks).Bounds
            : committed;

    public Rect TargetOr(Guid id, Rect committed)
        => _recipes.TryGetValue(id, out var recipe) ? recipe.To : committed;

    /// <summary>
    /// Linear scan that stops at the first active recipe; an empty mirror returns false.
    /// </summary>
    public bool HasActive(long nowTicks)
    {
        foreach (var recipe in _recipes.Values)
        {
            if (TransitionRecipe.IsActive(recipe, nowTicks))
                return true;
        }

        return false;
    }
}
