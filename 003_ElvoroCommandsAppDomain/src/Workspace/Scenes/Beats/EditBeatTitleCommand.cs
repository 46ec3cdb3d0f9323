/*
 * Renames a beat by giving the base property command a beat resolver, the new title, lambdas that
 * read and write Title, a CloneDeep snapshot function and the Metadata change aspect.
 */
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.Beats;

public class EditBeatTitleCommand : PropertySetCommand<
    BeatData,
    string>
{
    public EditBeatTitleCommand(Func<BeatData> resolveBeat, string newTitle)
        : base(
            resolveBeat,
            newTitle,
            static beat => beat.Title,
            static (beat, value) => beat.Title = value,
            static beat => beat.CloneDeep(),
            null,
            ChangeAspects.Metadata)
    {
    }

    /// <summary>
    /// Wraps a fixed beat in a resolver so that both constructors share one path.
    /// </summary>
    public EditBeatTitleCommand(BeatData storyBeat, string newTitle)
        : this(() => storyBeat, newTitle)
    {
    }

    public override string DisplayLabel => "Rename beat";
}
