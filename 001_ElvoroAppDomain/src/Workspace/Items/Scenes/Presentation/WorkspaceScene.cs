using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Composites;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.AppDomain.Library.Tags;

namespace Elvoro.AppDomain.Workspace.Items.Scenes.Presentation
{
   /// <summary>
   /// A scene placed on the workspace grid.
   /// </summary>
   public class WorkspaceScene : GridIdentity<WorkspaceSceneId>,
      ISegment<WorkspaceScene>,
      ISpan, IUnique, ILength, IMoveable<WorkspaceScene>,
      ICloneable<WorkspaceScene>, ISpatial,
      IResizable<WorkspaceScene>,
      GlobalSupport.Interfaces.IRecyclable
   {
      /// <summary>
      /// Length and start are stored as given. AllowSize's 4 to 64 range is not applied here.
      /// </summary>
      public WorkspaceScene(WorkspaceSceneId id, Scene scene,
         int length, int start) : base(id)
      {
         Scene = scene;
         Length = length;
         Start = start;
      }

      /// <summary>
      /// The default length of 16 lies inside the 4 to 64 range that AllowSize accepts.
      /// </summary>
      public WorkspaceScene(int start) : this(
         WorkspaceSceneId.New(), new Scene(), 16, start) { }

      public WorkspaceScene(int start, int length) : this(
         WorkspaceSceneId.New(), new Scene(), length, start) { }

      /// <summary>
      /// Constructor for Presentation.WorkspaceScene to create a new scene
      ///  with a color.
      /// </summary>
      /// <param name="start">Set starting grid for the scene.</param>
      /// <param name="length">
      /// Set how long the scene will be in grid units.
      /// </param>
      /// <param name="color">
      /// This is the color to assign when the scene is created.
      /// </param>
      public WorkspaceScene(int start, int length, ItemColor color) :
         this(WorkspaceSceneId.New(), new Scene(new SceneData(), color),
            length, start) { }

      /// <summary>
      /// Gets all tags in Scene.Data. The list may contain types you didn't
      /// choose, so always check the type before you cast.
      /// </summary>
      public List<BaseTag> GetAllTags() => GetAllTags<BaseTag>();

      /// <summary>
      /// All tags in Scene.Data, but only returns the ones that match TTag (or
      /// derived from TTag).
      /// </summary>
      /// <typeparam name="TTag">
      /// What type of tag you want (like DateTimeTag).
      /// </typeparam>
      public List<TTag> GetAllTags<TTag>() where TTag : BaseTag =>
         Scene.GetAllTags<TTag>();

      /// <summary>
      /// Tells you all kinds of tags currently used. This helps you filter
      /// before you cast.
      /// </summary>
      public List<TagType> GetAllTagTypes() => Scene.GetAllTagTypes();

      /// <summary>
      /// Gets all plain SceneData copies, even if they are kept inside tags.
      /// </summary>
      /// <returns>All plain scene data from the scene.</returns>
      public IEnumerable<SceneData> GetAllSceneData()
      {
         // Also yields scene data kept inside tags, not only the scene's own Data.
         return Scene.Data.IterateSceneDataTagged();
      }

      /// <summary>
      /// Keeps the id and shares the Scene instance. Bounds and NextBounds are not copied here,
      /// unlike the With methods.
      /// </summary>
      public WorkspaceScene CloneShallow() => new(Id, Scene, Length, Start);
      /// <summary>
      /// The workspace scene and its Scene both get new ids, but the SceneData stays shared.
      /// </summary>
      public WorkspaceScene WithNewId() => new(WorkspaceSceneId.New(),
         Scene.WithNewId(), Length, Start);
      public Scene Scene { get; }
      public int Length { get; }
      public int Start { get; }
      /// <summary>
      /// HalfOpenRange gets Start and Length as arguments, the same pattern Lane uses with 0 and
      /// Length.
      /// </summary>
      public HalfOpenRange Range => new(Start, Length);
      public int SpaceInset { get; set; }

      /// <summary>
      /// Bounds and NextBounds are carried over so a resize keeps its layout state until the next
      /// measure.
      /// </summary>
      public WorkspaceScene WithLength(int newLength) =>
         new (Id, Scene, newLength, Start){Bounds = Bounds,
            NextBounds = NextBounds};

      /// <summary>
      /// A scene is allowed to be 4 to 64 grid units long, both ends included; 3 and 65 are
      /// refused.
      /// </summary>
      public bool AllowSize(int newLength) => newLength >= 4 &&
         newLength <= 64;

      /// <summary>
      /// A move keeps the id, length and layout bounds; only the start changes.
      /// </summary>
      public WorkspaceScene WithStart(int newStart) => new (Id, Scene,
         Length, newStart){Bounds = Bounds, NextBounds = NextBounds};

      public WorkspaceScene WithScene(Scene newScene) => new(Id, newScene,
         Length, Start){Bounds = Bounds, NextBounds = NextBounds};
   }
}
