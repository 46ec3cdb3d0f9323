using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.AppDomain.Library.Tags;

namespace Elvoro.AppDomain.Workspace.Items.Scenes.Presentation
{
   /// <summary>
   /// The visual wrapper for scene data. The id names this view, and the data can be shared between
   /// scenes.
   /// </summary>
   public class Scene : Identity<Scene, SceneVisualId>,
      IDeepCloneable<Scene>
   {
      public Scene(SceneVisualId id, SceneData data,
         ItemColor color) : base(id)
      {
         Data = data;
         Color = color;
      }

      public Scene() : this(SceneVisualId.New(), new SceneData(),
         new ItemColor()) { }

      public Scene(SceneData data,
         ItemColor color) : this(SceneVisualId.New(), data, color) { }

      /// <summary>
      /// A deep clone gets a new id and its own copy of the data, so changing the copy's data
      /// leaves the source alone.
      /// </summary>
      public Scene CloneDeep() => new(SceneVisualId.New(),
         Data.CloneDeep(), Color);

      /// <summary>
      /// The data instance is shared, not copied: a change to it shows in both scenes.
      /// </summary>
      public Scene WithNewId() => new(SceneVisualId.New(), Data, Color);
      public Scene WithColor(ItemColor newColor) => new(Id, Data, newColor);

      /// <summary>
      /// Only this With method checks for null data; the constructors and WithColor do not.
      /// </summary>
      public Scene WithData(SceneData newData)
      {
         ArgumentNullException.ThrowIfNull(newData, nameof(newData));
         return new Scene(Id, newData, Color);
      }

      /// <summary>
      /// Gets all tags in Data. The list may contain types you didn't choose, so
      /// always check the type before you cast.
      /// </summary>
      public List<BaseTag> GetAllTags() => Data.GetAllTags();

      /// <summary>
      /// Gets all tags in Data, but only returns the ones that match TTag (or
      /// derived from TTag).
      /// </summary>
      /// <typeparam name="TTag">
      /// What type of tag you want (like DateTimeTag).
      /// </typeparam>
      public List<TTag> GetAllTags<TTag>() where TTag : BaseTag =>
         Data.GetAllTags<TTag>();

      /// <summary>
      /// Tells you all kinds of tags currently used. This helps you filter
      /// before you cast.
      /// </summary>
      public List<TagType> GetAllTagTypes() => Data.GetAllTagTypes();
      public SceneData Data { get; }
      /// <summary>
      /// Color has a public setter, unlike Data, so it can change in place without a new identity;
      /// WithColor is the copying route.
      /// </summary>
      public ItemColor Color { get; set; }
   }
}
