/*
 * Sets a tag's color through the shared property-set base. It hands the base a resolver that looks
 * the tag up by id and throws HighLevelValidateException when the lookup yields null, plus a
 * getter and setter on the color and a shallow clone. The three constructors chain down from a
 * live registry to a registry resolver to a lookup function.
 */
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.Recolor
{
    /// <summary>
    /// Recolors a tag, resolving it from the current registry at execution and undo
    /// time. Thin specialization of the shared <see cref="PropertySetCommand{T,V}"/>.
    /// </summary>
    public class RecolorTagCommand : PropertySetCommand<BaseTag, ItemColor>
    {
        public RecolorTagCommand(Func<TagId, BaseTag?> resolveTag, TagId tagId, ItemColor newColor)
            : base(
                () => resolveTag(tagId)
                    ?? throw new HighLevelValidateException("The tag no longer exists."),
                Mirror(newColor),
                tag => tag.Color,
                (tag, value) => tag.SetColor(value.BodyColor),
                tag => tag.CloneShallow(),
                null,
                ChangeAspects.Metadata)
        { }

        public RecolorTagCommand(Func<TagRegistry> resolveRegistry, TagId tagId, ItemColor newColor)
            : this(id => resolveRegistry().FindTag(id), tagId, newColor) { }

        public RecolorTagCommand(TagRegistry registry, BaseTag tag, ItemColor newColor)
            : this(() => registry, tag.Id, newColor) { }

        public override string DisplayLabel => "Recolor tag";

        /// <summary>
        /// Rebuilds the color from its body hex alone, the same part the setter applies.
        /// </summary>
        private static ItemColor Mirror(ItemColor color) => ItemColor.FromHex(color.BodyColor);
    }
}
