/*
 * Rebuilds the draft's annotations, formats, comments and text from one snapshot as a group of
 * child commands. PopulateCommands first queues the removal of every live item, by the IDs present
 * at that moment. It then queues the addition of deep copies of the snapshot's items, and last
 * sets the draft text from the snapshot. A collection that is empty on either side gets no child
 * command, and an unknown snapshot ID leaves the group with no children.
 */
using System;
using System.Linq;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.Commands.AppDomain.Shared;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.Draft;
using SceneData = Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData;

/// <summary>
/// Restores a snapshot's annotations, formats, and comments together with its
/// captured text. The live items are replaced by copies from the snapshot, all
/// within one group command.
/// </summary>
public class RestoreSnapshotCommand : GroupCommand
{
   private readonly Func<SceneData> _resolveScene;
   private readonly DraftSnapshotId _snapshotId;

   public RestoreSnapshotCommand(Func<SceneData> resolveScene, DraftSnapshotId snapshotId)
   {
      _resolveScene = resolveScene;
      _snapshotId = snapshotId;
   }

   public RestoreSnapshotCommand(SceneData scene, DraftSnapshotId snapshotId)
      : this(() => scene, snapshotId)
   { }

   protected override void PopulateCommands()
   {
      var scene = _resolveScene();
      var draft = scene.Draft;
      var snapshot = draft.Snapshots.Items.FirstOrDefault(candidate => candidate.Id.Equals(_snapshotId));

      if (snapshot is null)
         return;

      if (draft.Annotations.Items.Count > 0)
      {
         // ToList fixes the ID list now, so the removal targets exactly the items present when the
         // group was populated.
         AddCommand(new ScopedIdentityRemoveCommand<Elvoro.AppDomain.Text.Annotations.TextAnnotation>(
            () => draft.Annotations,
            draft.Annotations.Items.Select(annotation => annotation.Id.Value).ToList()));
      }

      if (draft.Formats.Items.Count > 0)
      {
         AddCommand(new ScopedIdentityRemoveCommand<Elvoro.AppDomain.Text.Formatting.FormatSpan>(
            () => draft.Formats,
            draft.Formats.Items.Select(format => format.Id.Value).ToList()));
      }

      if (draft.Comments.Items.Count > 0)
      {
         AddCommand(new ScopedIdentityRemoveCommand<DraftComment>(
            () => draft.Comments,
            draft.Comments.Items.Select(comment => comment.Id.Value).ToList()));
      }

      // Each restored copy draws a fresh birth sequence from the draft.
      var incomingAnnotations = snapshot.Annotations
         .Select(annotation => annotation.CloneDeep().WithBirthSequence(draft.NextBirthSequence()))
         .ToList();

      // ToList has already run the Select, so birth sequences are drawn while populating, not when
      // the group executes.
      if (incomingAnnotations.Count > 0)
      {
         AddCommand(new ScopedIdentityAddCommand<Elvoro.AppDomain.Text.Annotations.TextAnnotation>(
            () => draft.Annotations,
            incomingAnnotations));
      }

      // Formats draw their birth sequences after all annotations have drawn theirs, and comments
      // after both, following the order of these ToList calls.
      var incomingFormats = snapshot.Formats
         .Select(format => format.CloneDeep().WithBirthSequence(draft.NextBirthSequence()))
         .ToList();

      if (incomingFormats.Count > 0)
      {
         AddCommand(new ScopedIdentityAddCommand<Elvoro.AppDomain.Text.Formatting.FormatSpan>(
            () => draft.Formats,
            incomingFormats));
      }

      var incomingComments = snapshot.Comments
         .Select(comment => comment.CloneDeep().WithBirthSequence(draft.NextBirthSequence()))
         .ToList();

      if (incomingComments.Count > 0)
      {
         AddCommand(new ScopedIdentityAddCommand<DraftComment>(
            () => draft.Comments,
            incomingComments));
      }

      // Added last, so the text is set after the three item collections have been replaced.
      AddCommand(new SetDraftTextCommand(_resolveScene, snapshot.Text));
   }

   /// <summary>
   /// The shadow command builds its children against a CloneDeep copy of the scene, resolved once
   /// here.
   /// </summary>
   protected override Command CreateShadowCommand()
   {
      var scene = _resolveScene().CloneDeep();

      return new RestoreSnapshotCommand(() => scene, _snapshotId);
   }
}
