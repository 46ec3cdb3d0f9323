using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;

/// <summary>
/// Back/forward history over the tags the Tag Peek picker has inspected, kept as a list plus a cursor:
/// a fresh pick navigates forward (truncating any forward branch), repeated selection of the
/// already-current tag re-renders it rather than duplicating it, and <see cref="GoBack"/>/<see cref="GoForward"/>
/// move through history without recording new entries. Pure history only: what rendering a tag means stays
/// with the injected <c>render</c> callback.
/// </summary>
public sealed class TagPeekNavigator
{
   private readonly Action<TagId> _render;
   private readonly List<TagId> _history = [];
   /// <summary>
   /// -1 means nothing has been picked yet, and CurrentTagId then reports TagId.None.
   /// </summary>
   private int _index = -1;

   /// <param name="render">Callback invoked whenever the current tag changes (including <see cref="Reset"/> and <see cref="Refresh"/>).</param>
   public TagPeekNavigator(Action<TagId> render)
   {
      _render = render;
   }

   public bool CanGoBack => _index > 0;
   public bool CanGoForward => _index >= 0 && _index < _history.Count - 1;

   /// <summary>The current tag, or <see cref="TagId.None"/> before any navigation has happened.</summary>
   public TagId CurrentTagId => _index < 0 ? TagId.None : _history[_index];

   /// <summary>Starts (or restarts) history at <paramref name="tagId"/> with this single entry.</summary>
   public void Reset(TagId tagId)
   {
      // Drops both back and forward entries, and renders even when the tag equals the current one.
      _history.Clear();
      _history.Add(tagId);
      _index = 0;
      _render(tagId);
   }

   /// <summary>Snapshots the whole back/forward history for the popup-open migration seam.</summary>
   public (IReadOnlyList<TagId> Entries, int Index) Export()
      => ([.. _history], _index);

   /// <summary>
   /// Restores a previously exported history wholesale, cursor included, without recording anything new,
   /// then renders the restored current tag.
   /// Ignores an empty or out-of-range snapshot so a stale capture cannot corrupt the cursor.
   /// </summary>
   public void Import((IReadOnlyList<TagId> Entries, int Index) snapshot)
   {
      var (entries, index) = snapshot;
      ArgumentNullException.ThrowIfNull(entries);
      // A bad snapshot leaves the existing history and cursor untouched and renders nothing.
      if (entries.Count == 0 || index < 0 || index >= entries.Count)
      {
         return;
      }
      _history.Clear();
      _history.AddRange(entries);
      _index = index;
      _render(_history[_index]);
   }

   /// <summary>A fresh tag selected through the picker: records it and navigates to it, truncating forward history.</summary>
   public void GoTo(TagId tagId)
   {
      // A repeated pick re-renders without adding an entry, so Back never lands on the same tag
      // twice in a row.
      if (_index >= 0 && _history[_index] == tagId)
      {
         _render(tagId);
         return;
      }
      if (_index < _history.Count - 1)
      {
         // Example: 4 entries at index 0 removes indices 1 to 3 before appending the new tag at
         // index 1.
         _history.RemoveRange(_index + 1, _history.Count - _index - 1);
      }
      _history.Add(tagId);
      _index = _history.Count - 1;
      _render(tagId);
   }

   public void GoBack()
   {
      if (!CanGoBack)
      {
         return;
      }
      // Only the cursor moves, so GoForward can return until the next fresh GoTo truncates.
      _index--;
      _render(_history[_index]);
   }

   public void GoForward()
   {
      if (!CanGoForward)
      {
         return;
      }
      _index++;
      _render(_history[_index]);
   }

   /// <summary>Re-renders the current tag without changing history, for when its underlying data changed.</summary>
   public void Refresh()
   {
      // Before any navigation there is no current tag, so nothing renders.
      if (_index >= 0)
      {
         _render(_history[_index]);
      }
   }
}
