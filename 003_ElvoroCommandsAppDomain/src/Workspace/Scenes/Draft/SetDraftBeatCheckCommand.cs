/*
 * Sets whether one beat ID is in the draft's checked list, and undo puts it back in the opposite
 * state. HasWork is true only when the current membership differs from the target.
 */
using System;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.Draft;
using SceneData = Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData;

/// <summary>
/// Adds or removes one beat ID from the scene's checked list.
/// </summary>
public class SetDraftBeatCheckCommand : Command
{
   private readonly Func<SceneData> _resolveScene;
   private readonly BeatId _beatId;
   private readonly bool _isChecked;

   public SetDraftBeatCheckCommand(Func<SceneData> resolveScene, BeatId beatId, bool isChecked)
   {
      _resolveScene = resolveScene;
      _beatId = beatId;
      _isChecked = isChecked;
   }

   public SetDraftBeatCheckCommand(SceneData scene, BeatId beatId, bool isChecked)
      : this(() => scene, beatId, isChecked)
   { }

   protected override bool HasWork()
      => _resolveScene().Draft.CheckedBeatIds.Contains(_beatId) != _isChecked;

   protected override Command CreateShadowCommand()
   {
      var scene = _resolveScene().CloneDeep();

      return new SetDraftBeatCheckCommand(() => scene, _beatId, _isChecked);
   }

   protected override void DoExecute() => Apply(_isChecked);

   /// <summary>
   /// Undo does not read saved state; it just applies the opposite of the target.
   /// </summary>
   protected override void DoUndo() => Apply(!_isChecked);

   /// <summary>
   /// Checking adds the ID only when it is absent, so no duplicate is created; unchecking removes
   /// it. Example: for an unchecked beat with isChecked true, execute adds the ID and undo removes
   /// it.
   /// </summary>
   private void Apply(bool check)
   {
      var items = _resolveScene().Draft.CheckedBeatIds;

      if (check)
      {
         if (!items.Contains(_beatId))
            items.Add(_beatId);
      }
      else
      {
         items.Remove(_beatId);
      }
   }
}
