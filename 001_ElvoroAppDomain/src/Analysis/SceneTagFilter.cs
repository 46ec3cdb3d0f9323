using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

namespace Elvoro.AppDomain.Analysis;

/// <summary>
/// The tags of one scene that an <see cref="AnalysisFilter"/> lets through: only the restricted
/// type when one is set, and only characters when the filter asks for them.
/// </summary>
public static class SceneTagFilter
{
    /// <summary>The scene's beat tags, each once, in the order they first appear.</summary>
    public static IReadOnlyList<BaseTag> FilteredTags(SceneData scene, AnalysisFilter filter)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(filter);
        return scene.GetAllTags()
            .Where(tag => Passes(tag, filter))
            .ToList();
    }

    /// <summary>Types are matched by id, so an equivalent type instance still passes.</summary>
    public static bool Passes(BaseTag tag, AnalysisFilter filter)
    {
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentNullException.ThrowIfNull(filter);
        if (filter.RestrictToType is { } type && tag.Type.Id != type.Id)
            return false;
        return !filter.CharactersOnly || tag.Type.Id == DefaultTagTypes.Character.Id;
    }
}
