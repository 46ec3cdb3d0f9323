/*
 * Removes a given set of beat IDs from both the checked and the dismissed beat lists of the draft.
 * ValidateAdmission copies both lists in full and decides whether any given ID appears in either,
 * and HasWork returns that cached answer. Undo replaces each list with its saved copy, which
 * restores the original order and any repeated entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.Draft;
using SceneData = Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData;

/// <summary>
/// Removes specific beat IDs from the scene's checked and dismissed beat lists.
/// </summary>
public class ScrubDraftBeatStatusListsCommand : Command
{
   private readonly Func<SceneData> _resolveScene;
   private readonly List<BeatId> _beatIds;
   private List<BeatId> _priorChecked;
   private List<BeatId> _priorDismissed;
   /// <summary>
   /// False until ValidateAdmission runs, so HasWork reports no work before that step.
   /// </summary>
   private bool _hasWork;

   public ScrubDraftBeatStatusListsCommand(Func<SceneData> resolveScene, IEnumerable<BeatId> beatIds)
   {
      _resolveScene = resolveScene;
      // The caller's sequence is enumerated once here, so later changes to it do not affect the
      // command.
      _beatIds = beatIds.ToList();
      _priorChecked = new List<BeatId>();
      _priorDismissed = new List<BeatId>();
   }

   public ScrubDraftBeatStatusListsCommand(SceneData scene, IEnumerable<BeatId> beatIds)
      : this(() => scene, beatIds)
   { }

   protected override void ValidateAdmission()
   {
      base.ValidateAdmission();

      var draft = _resolveScene().Draft;
      _priorChecked = draft.CheckedBeatIds.ToList();
      _priorDismissed = draft.DismissedBeatIds.ToList();

      _hasWork = _beatIds.Any(id => draft.CheckedBeatIds.Contains(id) || draft.DismissedBeatIds.Contains(id));
   }

   protected override bool HasWork() => _hasWork;

   protected override Command CreateShadowCommand()
   {
      var scene = _resolveScene().CloneDeep();

      return new ScrubDraftBeatStatusListsCommand(() => scene, _beatIds);
   }

   protected override void DoExecute()
   {
      var draft = _resolveScene().Draft;
      // RemoveAll drops every occurrence of each listed ID. Example: checked [b1, b2, b3] scrubbed
      // of b2 becomes [b1, b3], and undo brings back [b1, b2, b3].
      draft.CheckedBeatIds.RemoveAll(id => _beatIds.Contains(id));
      draft.DismissedBeatIds.RemoveAll(id => _beatIds.Contains(id));
   }

   protected override void DoUndo()
   {
      var draft = _resolveScene().Draft;
      draft.CheckedBeatIds.Clear();
      draft.CheckedBeatIds.AddRange(_priorChecked);
      draft.DismissedBeatIds.Clear();
      draft.DismissedBeatIds.AddRange(_priorDismissed);
   }
}
