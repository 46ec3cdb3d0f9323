/*
 * Adds a frozen copy of the scene's current draft to that draft's snapshot list, and removes it
 * again on undo. The scene is reached through a resolver delegate, and the overload that takes a
 * scene wraps that fixed scene in one. The snapshot is frozen once and then kept, so undo and redo
 * move the same object out of and back into the list.
 */
using System;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.Draft;
using SceneData = Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData;

/// <summary>
/// Captures the scene's current draft as a new snapshot, added to the
/// scene's snapshot history.
/// </summary>
public class CreateSnapshotCommand : Command
{
   private readonly Func<SceneData> _resolveScene;
   private readonly string _name;

   [CreationOwned]
   private DraftSnapshot? _snapshot;

   public CreateSnapshotCommand(Func<SceneData> resolveScene, string name)
   {
      _resolveScene = resolveScene;
      _name = name;
   }

   public CreateSnapshotCommand(SceneData scene, string name)
      : this(() => scene, name)
   { }

   /// <summary>The snapshot this command created, once executed.</summary>
   public DraftSnapshot? Snapshot => _snapshot;

   public override ChangeSet DescribeChanges()
      => ChangeSet.Create(EntityKinds.Scene, ChangeAspects.Content);

   protected override bool HasWork() => true;

   /// <summary>
   /// The shadow command resolves a CloneDeep copy of the scene once and then runs against that
   /// copy rather than the resolved scene.
   /// </summary>
   protected override Command CreateShadowCommand()
   {
      var scene = _resolveScene().CloneDeep();

      return new CreateSnapshotCommand(() => scene, _name);
   }

   protected override void DoExecute()
   {
      // On redo _snapshot is already set, so the first frozen snapshot is added again with its
      // original name and UTC time, instead of a new one being frozen.
      _snapshot ??= DraftSnapshot.Freeze(_name, DateTime.UtcNow, _resolveScene().Draft);
      _resolveScene().Draft.Snapshots.Add(_snapshot);
   }

   protected override void DoUndo()
   {
      // Undo before any execute has nothing to remove, so it throws.
      var snapshot = _snapshot ?? throw new InvalidOperationException("Snapshot was not captured.");
      _resolveScene().Draft.Snapshots.Remove(snapshot);
   }
}
