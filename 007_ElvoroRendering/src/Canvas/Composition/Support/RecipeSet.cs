using System;
using System.Collections.Generic;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Canvas.Composition.Support;

/// <summary>
/// The transition recipes a frame model plays, keyed by item id; one recipe per id, replaced as a
/// whole by each layout batch. Every read evaluates the recipes at the time it is given.
/// </summary>
internal sealed class RecipeSet
{
    [AuditedCacheExemption("Render-side recipe table, replaced wholesale by every layout batch; prunes with the batch, cannot leak.")]
    private readonly Dictionary<Guid, TransitionRecipe> _recipes = new();

    public int Count => _recipes.Count;

    public IEnumerable<Guid> Ids => _recipes.Keys;

    public void Clear() => _recipes.Clear();

    /// <summary>
    /// Drops every recipe and takes the batch's; a later recipe for the same id replaces an
    /// earlier one.
    /// </summary>
    public void ReplaceAll(IReadOnlyList<TransitionRecipe> recipes)
    {
        _recipes.Clear();
        foreach (var recipe in recipes)
            _recipes[recipe.Id] = recipe;
    }

    public bool Contains(Guid id) => _recipes.ContainsKey(id);

    /// <summary>True while the item's recipe is still in flight at <paramref name="nowTicks"/>.</summary>
    public bool IsActive(Guid id, long nowTicks)
        => _recipes.TryGetValue(id, out var recipe) && TransitionRecipe.IsActive(recipe, nowTicks);

    /// <summary>True as soon as any one recipe is in flight; an empty set is never active.</summary>
    public bool AnyActive(long nowTicks)
    {
        foreach (var recipe in _recipes.Values)
        {
            if (TransitionRecipe.IsActive(recipe, nowTicks))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The rect and opacity the item shows at <paramref name="nowTicks"/>: its recipe evaluated
    /// then, or the committed rect at full opacity when it has none.
    /// </summary>
    public Rect Resolve(Guid id, Rect committed, long nowTicks, out double opacity)
    {
        if (!_recipes.TryGetValue(id, out var recipe))
        {
            opacity = 1.0;
            return committed;
        }

        var state = TransitionRecipe.Evaluate(recipe, nowTicks);
        opacity = state.Opacity;
        return state.Bounds;
    }

    /// <summary>The whole area the item's recipe passes through: the union of its from and to rects.</summary>
    public bool TryGetSweep(Guid id, out Rect sweep)
    {
        if (_recipes.TryGetValue(id, out var recipe))
        {
            sweep = recipe.From.Union(recipe.To);
            return true;
        }

        sweep = default;
        return false;
    }

    /// <summary>
    /// Removes the item's recipe and reports the rect it settles at: the recipe's end for
    /// <see cref="SnapMode.ToEnd"/>, or where it stands at <paramref name="nowTicks"/> for
    /// <see cref="SnapMode.InPlace"/>. False when the item has no recipe.
    /// </summary>
    public bool TryCancel(Guid id, SnapMode mode, long nowTicks, out Rect committed)
    {
        if (!_recipes.Remove(id, out var recipe))
        {
            committed = default;
            return false;
        }

        committed = mode == SnapMode.InPlace
            ? TransitionRecipe.Evaluate(recipe, nowTicks).Bounds
            : recipe.To;
        return true;
    }
}
