using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Structures.Tracks;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.AppDomain.Library.Tags;

namespace Elvoro.AppDomain.Workspace.Managers
{
   /// <summary>
   /// A lane owns one focus track whose extent is the lane length; Length always reads that extent,
   /// so the two cannot drift apart.
   /// </summary>
   public class Lane : GridIdentity<LaneId>,
   IResizable<Lane>, ILength, ICloneable<Lane>
   {
      public Lane(LaneId id, SegmentTrack<Focus> focuses,
         int length) : base(id)
      {
         Focuses = focuses;

         // Focuses are not allowed to move inside a lane, so a track carrying a move policy is
         // rejected rather than silently ignored.
         if (Focuses.TrackPositionPolicy != null)
         {
            throw new ArgumentException("Move policy is required " +
               "to be null for the lane.");
         }

         // Resizing focuses depends on this policy, so a track without one is refused at
         // construction.
         if (Focuses.ItemResizePolicy == null)
         {
            throw new ArgumentException("Resize item policy is " +
               "required for the lane.");
         }

         // A lane shorter than the track's space length could not hold a single slot; for example,
         // with a space length of 16, a length of 15 throws.
         ArgumentOutOfRangeException.ThrowIfLessThan(
            length, SpaceLength, nameof(length));

         // The extent is checked against the given length, so callers must size the track first,
         // as WithLength does.
         if (Focuses.Extent != length)
         {
            throw new ArgumentException("Focuses track extent " +
               $"({Focuses.Extent}) must match the lane length " +
               $"({length}).", nameof(focuses));
         }
      }

      /// <summary>
      /// Builds a bounded track with a space length of 16 and a fresh id, so the checks above pass
      /// for any length of at least 16.
      /// </summary>
      public Lane(int length) : this(LaneId.New(),
         TrackFactory.NewBoundedSegResize<Focus>(16, length),
            length) { }

      public int SpaceLength => Focuses.SpaceLength;
      public SegmentTrack<Focus> Focuses { get; }
      public HalfOpenRange Range => new(0, Length);
      public int Length => Focuses.Extent;
      public Lane CloneShallow() => new (Id, Focuses.CloneShallow(),
         Length);
      
      /// <summary>
      /// Returns a new lane with the same id; the current track is cloned and never changed. Call
      /// AllowSize first, because the constructor still enforces the length rules.
      /// </summary>
      public Lane WithLength(int newLength)
      {
         SegmentTrack<Focus> newFocuses =
            Focuses.CloneShallow();

         // SetExtent runs only when the length really changes, so resizing to the same length is a
         // plain copy.
         if (newFocuses.Extent != newLength)
         {
            newFocuses.SetExtent(newLength);
         }

         return new Lane(Id, newFocuses, newLength);
      }

      /// <summary>
      /// Rejects anything below the space length before asking the track policy, which matches the
      /// constructor's minimum.
      /// </summary>
      public bool AllowSize(int newLength)
      {
         if (newLength >= SpaceLength)
         {
            return Focuses.TrackExtentPolicy.
               CanResizeTrack(Focuses, newLength).Success;
         }
         else
         {
            return false;
         }
      }

      // Helper methods lane children. These methods use LINQ extensively. Both
      // methods flatmap over the focuses track, as well as each focuses
      // contained scenes. Returning a resulting list.

      /// <summary>
      /// Flat map helper returning all scenes recursively in the children
      /// beneath this lane without any duplicates.
      /// </summary>
      public List<WorkspaceScene> GetAllScenes() =>
         Focuses.Items.SelectMany(f =>
         f.Scenes.Items).Distinct().ToList();

      /// <summary>
      /// Flat map helper returning all scene data recursively in the children
      /// beneath this lane without any duplicates. 
      /// </summary>
      public List<SceneData> GetAllSceneData() =>
         Focuses.Items.SelectMany(f => f.GetSceneData()).Distinct().ToList();

      /// <summary>
      /// Distinct removes a tag that is reached through more than one focus, so every tag appears
      /// once.
      /// </summary>
      public List<BaseTag> GetAllTags() =>
         Focuses.Items.SelectMany(f => f.GetAllTags()).Distinct().ToList();

      /// <summary>
      /// Like GetAllTags, each tag type is listed once across all focuses.
      /// </summary>
      public List<TagType> GetAllTagTypes() =>
         Focuses.Items.SelectMany(f => f.GetAllTagTypes()).Distinct().ToList();
   }
}
