using System;
using System.Collections.Generic;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit
{
    /// <summary>Back/forward scene navigation inside the scene editor. Deleted scenes are skipped
    /// during navigation without being purged from the list — back/forward never acts on a
    /// candidate that no longer exists.</summary>
    public sealed class SceneNavHistory
    {
        /// <summary>
        /// _index is -1 only while empty; otherwise it points at the current entry.
        /// </summary>
        private readonly List<SceneId> _entries = new();
        private int _index = -1;

        public bool CanGoBack => _index > 0;
        public bool CanGoForward => _index >= 0 && _index < _entries.Count - 1;
        public SceneId Current => _index >= 0 ? _entries[_index] : SceneId.None;

        public event Action? Changed;

        /// <summary>Push a scene, discarding any forward entries. A duplicate of the current
        /// entry is a no-op.</summary>
        public void Push(SceneId sceneId)
        {
            if (_index >= 0 && _entries[_index] == sceneId)
                return;

            // After going back, a new push drops everything ahead of the current entry. For
            // example, entries A,B,C at index 0 pushing D gives A,D.
            if (_index < _entries.Count - 1)
                _entries.RemoveRange(_index + 1, _entries.Count - _index - 1);

            _entries.Add(sceneId);
            _index = _entries.Count - 1;
            Changed?.Invoke();
        }

        /// <summary>Return the most recent entry still satisfying <paramref name="stillExists"/>,
        /// or <c>null</c> if none.</summary>
        public SceneId? MoveBack(Func<SceneId, bool> stillExists)
        {
            ArgumentNullException.ThrowIfNull(stillExists);
            // Searching backward from the entry before current; deleted entries are skipped but
            // left in the list so they become reachable again if the scene is restored.
            for (int i = _index - 1; i >= 0; i--)
            {
                if (stillExists(_entries[i]))
                {
                    _index = i;
                    Changed?.Invoke();
                    return _entries[i];
                }
            }
            return null;
        }

        public SceneId? MoveForward(Func<SceneId, bool> stillExists)
        {
            // Mirrors MoveBack in the forward direction; the index is unchanged when no later
            // entry exists.
            ArgumentNullException.ThrowIfNull(stillExists);
            for (int i = _index + 1; i < _entries.Count; i++)
            {
                if (stillExists(_entries[i]))
                {
                    _index = i;
                    Changed?.Invoke();
                    return _entries[i];
                }
            }
            return null;
        }
    }
}
