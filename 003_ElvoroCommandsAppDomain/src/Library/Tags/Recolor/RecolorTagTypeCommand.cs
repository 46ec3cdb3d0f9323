/*
 * Sets a tag type's color through the shared property-set base, fetching the type by id from a
 * freshly resolved registry at each use; the live-registry constructor keeps only the type's id.
 */
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Library.Tags.Recolor
{
    /// <summary>
    /// Recolors a tag type, resolving it from the current registry at execution and
    /// undo time. Thin specialization of the shared <see cref="PropertySetCommand{T,V}"/>.
    /// </summary>
    public class RecolorTagTypeCommand : PropertySetCommand<TagType, ItemColor>
    {
        public RecolorTagTypeCommand(Func<TagRegistry> resolveRegistry, TagTypeId typeId, ItemColor newColor)
            : base(
                () => resolveRegistry().Types.Get(typeId.Value),
                Mirror(newColor),
                type => type.Color,
                (type, value) => type.SetColor(value.BodyColor),
                type => type.CloneShallow(),
                null,
                ChangeAspects.Metadata)
        { }

        public RecolorTagTypeCommand(TagRegistry registry, TagType type, ItemColor newColor)
            : this(() => registry, type.Id, newColor) { }

        public override string DisplayLabel => "Recolor tag type";

        /// <summary>
        /// Only BodyColor survives, which matches the setter, since it applies nothing else.
        /// </summary>
        private static ItemColor Mirror(ItemColor color) => ItemColor.FromHex(color.BodyColor);
    }
}
