using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;

/// <summary>The Reference Peek picker's current subject: either a tag or a background note.</summary>
public readonly record struct ReferencePeekTarget(ReferencePeekTargetKind Kind, Guid Id)
{
   public static ReferencePeekTarget ForTag(TagId tagId)
      => new(ReferencePeekTargetKind.Tag, tagId.Value);

   public static ReferencePeekTarget ForNote(BackgroundNoteId noteId)
      => new(ReferencePeekTargetKind.Note, noteId.Value);
}

/// <summary>
/// Back/forward history over the entities (tags and notes) the picker has inspected, mirroring
/// <see cref="TagPeekNavigator"/> but target-aware so back/forward can cross between tag and note
/// inspections instead of being capped at tags only. Fresh picker selections navigate forward (truncating
/// any forward branch), repeated selection of the current head re-renders it rather than duplicating it, and
/// <see cref="GoBack"/>/<see cref="GoForward"/> move through history without recording new entries. <see
/// cref="Refresh"/> re-renders the current head without touching history, used when the head entity's
/// underlying building blocks change from outside the picker.
/// </summary>
public sealed class ReferencePeekNavigator
{
   private readonly Action<ReferencePeekTarget> _render;
   private readonly List<ReferencePeekTarget> _history = [];
   /// <summary>
   /// -1 marks empty history: Current is null, and neither back nor forward is possible.
   /// </summary>
   private int _index = -1;

   /// <param name="render">Callback invoked whenever the current target changes or <see cref="Refresh"/> runs.</param>
   public ReferencePeekNavigator(Action<ReferencePeekTarget> render)
   {
      _render = render ?? throw new ArgumentNullException(nameof(render));
   }

   public bool CanGoBack => _index > 0;
   /// <summary>
   /// Example: with 3 entries, index 1 can go forward but index 2 cannot.
   /// </summary>
   public bool CanGoForward => _index >= 0 && _index < _history.Count - 1;
   public ReferencePeekTarget? Current => _index < 0 ? null : _history[_index];

   /// <summary>
   /// Snapshots the back/forward history for the popup-open migration seam. Returns <c>null</c> when the
   /// history holds any note, since note presentation has no picker surface to seed.
   /// </summary>
   public (IReadOnlyList<TagId> Entries, int Index)? ExportTagHistory()
   {
      // A partial export that dropped the notes would shift the cursor onto the wrong entry, so
      // any note cancels the whole export.
      if (_history.Any(target => target.Kind != ReferencePeekTargetKind.Tag))
      {
         return null;
      }
      // Entries map one-to-one, so the cursor index stays valid unchanged.
      return (_history.Select(target => new TagId(target.Id)).ToArray(), _index);
   }

   public void ImportTagHistory((IReadOnlyList<TagId> Entries, int Index) snapshot)
   {
      var (entries, index) = snapshot;
      ArgumentNullException.ThrowIfNull(entries);
      // A bad snapshot leaves the existing history and cursor untouched and renders nothing.
      if (entries.Count == 0 || index < 0 || index >= entries.Count)
      {
         return;
      }
      _history.Clear();
      _history.AddRange(entries.Select(ReferencePeekTarget.ForTag));
      _index = index;
      _render(_history[_index]);
   }

   /// <summary>A fresh target selected through the picker: records it and renders, truncating forward history.</summary>
   public void GoTo(ReferencePeekTarget target)
   {
      // Record struct equality compares both Kind and Id, so a tag and a note sharing a Guid stay
      // distinct entries.
      if (_index >= 0 && _history[_index] == target)
      {
         _render(target);
         return;
      }
      if (_index < _history.Count - 1)
      {
         // Example: 5 entries at index 1 removes indices 2 to 4, and the new target then lands at
         // index 2.
         _history.RemoveRange(_index + 1, _history.Count - _index - 1);
      }
      _history.Add(target);
      _index = _history.Count - 1;
      _render(target);
   }

   public void GoBack()
   {
      if (!CanGoBack)
      {
         return;
      }
      // Back and forward only move the cursor, so forward entries survive until the next fresh
      // GoTo.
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

   /// <summary>Re-renders the current target without changing history, for when its underlying data changed.</summary>
   public void Refresh()
   {
      // With empty history there is nothing to re-render, so this is a no-op.
      if (_index >= 0)
      {
         _render(_history[_index]);
      }
   }
}
