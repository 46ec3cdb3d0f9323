using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.Important;

/// <summary>
/// Undoable change of the important flag of one tag, built on <see cref="PropertySetCommand{TContainer, TValue}"/>
/// and recorded as <see cref="ChangeAspects.Metadata"/>.
/// </summary>
public class SetTagImportantCommand : PropertySetCommand<BaseTag, bool>
{
    public SetTagImportantCommand(
        Func<TagId, BaseTag?> resolveTag,
        TagId tagId,
        bool newIsImportant)
        : base(
            () => resolveTag(tagId) ?? throw new HighLevelValidateException("The tag no longer exists."),
            newIsImportant,
            tag => tag.IsImportant,
            (tag, value) => tag.IsImportant = value,
            tag => tag.CloneShallow(),
            null,
            ChangeAspects.Metadata)
    {
    }

    /// <summary>Convenience for callers holding a <see cref="TagRegistry"/>. Resolves by id on every use.</summary>
    public SetTagImportantCommand(
        Func<TagRegistry> resolveRegistry,
        TagId tagId,
        bool newIsImportant)
        : this(id => resolveRegistry().FindTag(id), tagId, newIsImportant)
    {
    }

    /// <summary>Convenience for callers holding the tag instance; command execution still resolves by id.</summary>
    public SetTagImportantCommand(TagRegistry registry, BaseTag tag, bool newIsImportant)
        : this(() => registry, tag.Id, newIsImportant)
    {
    }

    /// <summary>
    /// Label shown for this command even when the new value clears the flag.
    /// </summary>
    public override string DisplayLabel => "Mark tag important";
}
