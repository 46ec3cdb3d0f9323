using System.Collections.Generic;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit
{
    /// <summary>Ephemeral per-scene UI state, keyed by scene ID. Never persisted; forgotten for a
    /// scene when that scene is deleted. Keys are opaque strings so any editor screen can extend
    /// the state it preserves without touching this type.</summary>
    public sealed class ViewStateBag
    {
        /// <summary>
        /// One inner dictionary per scene, so Clear drops all of that scene's keys at once.
        /// </summary>
        private readonly Dictionary<SceneId, Dictionary<string, object?>> _store = new();

        public void Set<T>(SceneId sceneId, string key, T? value)
        {
            if (!_store.TryGetValue(sceneId, out var bag))
            {
                bag = new Dictionary<string, object?>();
                _store[sceneId] = bag;
            }
            bag[key] = value;
        }

        public bool TryGet<T>(SceneId sceneId, string key, out T? value)
        {
            // A stored value of a different type reads as absent. A stored null also fails the
            // type pattern, so TryGet returns false for it.
            if (_store.TryGetValue(sceneId, out var bag) && bag.TryGetValue(key, out var boxed)
                && boxed is T typed)
            {
                value = typed;
                return true;
            }
            value = default;
            return false;
        }

        public void Clear(SceneId sceneId) => _store.Remove(sceneId);
    }
}
