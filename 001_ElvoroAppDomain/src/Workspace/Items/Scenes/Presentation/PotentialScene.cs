using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Library.Tags;
namespace Elvoro.AppDomain.Workspace.Items.Scenes.Presentation
{
   /// <summary>
   /// Class name stands as a placeholder for a scene that is not pasted and
   /// does not occupy space.
   /// </summary>
   public class PotentialScene :
      Identity<PotentialScene, PotentialSceneId>
   {
      /// <summary>
      /// Has no length or start, so it takes up no space on the grid; it only carries the scene
      /// data.
      /// </summary>
      public PotentialScene(PotentialSceneId id, SceneData data) : base(id)
      {
         Data = data;
      }

      /// <summary>
      /// Gets a new id, so two potential scenes made from the same data are still different items.
      /// </summary>
      public PotentialScene(SceneData data) : this(
         PotentialSceneId.New(), data) { }

      /// <summary>
      /// Starts with empty scene data and a new id.
      /// </summary>
      public PotentialScene() : this(PotentialSceneId.New(),
         new SceneData()) { }

      public SceneData Data { get; }

      /// <summary>
      /// Gets all tags currently inside the scene data. 
      /// This list may contain types you did not pick—always check the type
      /// before casting.
      /// </summary>
      public List<BaseTag> GetAllTags() => Data.GetAllTags<BaseTag>();

      /// <summary>
      /// Gets all tags inside the scene data, but only returns the tags whose
      /// type matches TTag or a type derived from TTag.
      /// </summary>
      /// <typeparam name="TTag">
      /// The tag type you want (example: DspsTag).</typeparam>
      public List<TTag> GetAllTags<TTag>() where TTag : BaseTag =>
         Data.GetAllTags<TTag>();

      /// <summary>
      /// Lists every tag type currently used in the scene data.
      /// This helps you filter before casting.
      /// </summary>
      public List<TagType> GetAllTagTypes() => Data.GetAllTagTypes();
   }
}
