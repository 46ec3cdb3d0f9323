/*
 * Removes the snapshot with a given ID from the draft's snapshot list, and on undo puts it back at
 * the position it held. HasWork is true only while some snapshot in the list carries that ID.
 * Execute records both the snapshot object and its index, and undo needs both; undo before a
 * successful execute throws.
 */
using System;
using System.Linq;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.Draft;
using SceneData = Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData;

/// <summary>
/// Removes a snapshot from the scene's snapshot history (by the snapshot's own
/// internal ID - never by display name).
/// </summary>
public class DeleteSnapshotCommand : Command
{
   private readonly Func<SceneData> _resolveScene;
   private readonly DraftSnapshotId _snapshotId;

   [CreationOwned]
   private DraftSnapshot? _removed;
   /// <summary>
   /// Position of the removed snapshot, -1 until one is found; undo reinserts at this index so the
   /// list order is kept. Example: deleting B from [A, B, C] records 1, and undo gives [A, B, C]
   /// again.
   /// </summary>
   private int _index;

   public DeleteSnapshotCommand(Func<SceneData> resolveScene, DraftSnapshotId snapshotId)
   {
      _resolveScene = resolveScene;
      _snapshotId = snapshotId;
      _index = -1;
   }

   public DeleteSnapshotCommand(SceneData scene, DraftSnapshotId snapshotId)
      : this(() => scene, snapshotId)
   { }

   public override ChangeSet DescribeChanges()
      => ChangeSet.Create(EntityKinds.Scene, ChangeAspects.Content);

   protected override bool HasWork()
      => _resolveScene().Draft.Snapshots.Items.Any(snapshot => snapshot.Id == _snapshotId);

   protected override Command CreateShadowCommand()
   {
      var scene = _resolveScene().CloneDeep();

      return new DeleteSnapshotCommand(() => scene, _snapshotId);
   }

   protected override void DoExecute()
   {
      var snapshots = _resolveScene().Draft.Snapshots;
      var items = snapshots.Items;
      // Reset so that each execute records the snapshot's current position rather than the index
      // from an earlier run.
      _index = -1;

      for (int index = 0; index < items.Count; index++)
      {
         if (items[index].Id == _snapshotId)
         {
            _index = index;
            _removed = items[index];
            break;
         }
      }

      // If no snapshot matched and none was recorded before, execute throws instead of removing
      // anything.
      var removed = _removed ?? throw new InvalidOperationException("Snapshot to delete was not found.");
      snapshots.Remove(removed);
   }

   protected override void DoUndo()
   {
      var removed = _removed ?? throw new InvalidOperationException("Snapshot was not captured.");
      _resolveScene().Draft.Snapshots.Insert(_index, removed);
   }
}
