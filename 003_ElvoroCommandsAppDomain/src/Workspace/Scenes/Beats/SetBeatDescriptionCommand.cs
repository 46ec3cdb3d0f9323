/*
 * Sets a beat's Description through the base property command. It supplies a beat resolver,
 * lambdas that read and write Description, a CloneDeep snapshot function and the Content change
 * aspect.
 */
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.Beats;

public class SetBeatDescriptionCommand : PropertySetCommand<
    BeatData,
    string>
{
    public SetBeatDescriptionCommand(Func<BeatData> resolveBeat, string newDescription)
        : base(
            resolveBeat,
            newDescription,
            static beat => beat.Description,
            static (beat, value) => beat.Description = value,
            static beat => beat.CloneDeep(),
            null,
            ChangeAspects.Content)
    {
    }

    /// <summary>
    /// Wraps a fixed beat in a resolver and reuses the resolver constructor.
    /// </summary>
    public SetBeatDescriptionCommand(BeatData storyBeat, string newDescription)
        : this(() => storyBeat, newDescription)
    {
    }
}
