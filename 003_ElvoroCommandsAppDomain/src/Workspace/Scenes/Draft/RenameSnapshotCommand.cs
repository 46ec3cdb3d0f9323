/*
 * Changes the name of one snapshot, found by ID on every call, and writes the earlier name back on
 * undo. The old name is read in ValidateAdmission, so undo depends on that step having run before
 * execute; otherwise undo writes back the value the constructor set. If no snapshot has the ID,
 * HasWork is false, and execute and undo change nothing.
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
/// Renames an existing snapshot (and nothing else).
/// </summary>
public class RenameSnapshotCommand : Command
{
   private readonly Func<SceneData> _resolveScene;
   private readonly DraftSnapshotId _snapshotId;
   private readonly string _newName;
   /// <summary>
   /// Not readonly because ValidateAdmission fills it after construction.
   /// </summary>
   private string _oldName;

   public RenameSnapshotCommand(Func<SceneData> resolveScene, DraftSnapshotId snapshotId, string newName)
   {
      _resolveScene = resolveScene;
      _snapshotId = snapshotId;
      _newName = newName;
      _oldName = string.Empty;
   }

   public RenameSnapshotCommand(SceneData scene, DraftSnapshotId snapshotId, string newName)
      : this(() => scene, snapshotId, newName)
   { }

   public override ChangeSet DescribeChanges()
      => ChangeSet.Create(EntityKinds.Scene, ChangeAspects.Content);

   protected override void ValidateAdmission()
   {
      base.ValidateAdmission();

      var snapshot = Find();
      if (snapshot is not null)
         _oldName = snapshot.Name;
   }

   protected override bool HasWork()
   {
      var snapshot = Find();
      // Ordinal comparison, so a change in letter case alone, such as "draft" to "Draft", counts
      // as work.
      return snapshot is not null && !string.Equals(snapshot.Name, _newName, StringComparison.Ordinal);
   }

   protected override Command CreateShadowCommand()
   {
      var scene = _resolveScene().CloneDeep();

      return new RenameSnapshotCommand(() => scene, _snapshotId, _newName);
   }

   protected override void DoExecute()
   {
      var snapshot = Find();
      if (snapshot is not null)
         snapshot.Name = _newName;
   }

   protected override void DoUndo()
   {
      var snapshot = Find();
      if (snapshot is not null)
         snapshot.Name = _oldName;
   }

   /// <summary>
   /// Returns null when no snapshot carries the ID; every caller treats that as nothing to do.
   /// </summary>
   private DraftSnapshot? Find()
      => _resolveScene().Draft.Snapshots.Items.FirstOrDefault(snapshot => snapshot.Id == _snapshotId);
}
