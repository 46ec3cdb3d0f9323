/*
 * Holds a beat's title, description, tags, tag shifts and description format spans, plus a counter
 * that issues rising birth sequence numbers for description content. CloneDeep gives the copy a
 * new id, copies the tag track shallowly and deep-copies each shift and format. It also carries
 * the counter forward.
 */
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Workspace.Items.Scenes.Data;

public class BeatData(BeatId id, string title, string description, IdentityTrack<BaseTag> tags) : Identity<BeatData, BeatId>(id),
                                                                       IDeepCloneable<BeatData>
{
    private int _nextDescriptionBirthSequence = 1;
    
    
    public BeatData() : this(BeatId.New(), string.Empty, string.Empty, TrackFactory.NewIdentityStack<BaseTag>()) {}
    
    public string Title { get; set; } = title;
    public string Description { get; set; } = description;
    public IdentityTrack<BaseTag> Tags { get; } = tags;
    public IdentityTrack<FormatSpan> DescriptionFormats { get; } = TrackFactory.NewIdentityStack<FormatSpan>();
    /// <summary>
    /// Returns the current value and then increments it, so the first call yields 1 and the second
    /// yields 2.
    /// </summary>
    public int NextDescriptionBirthSequence() => _nextDescriptionBirthSequence++;
    /// <summary>
    /// Only ever raises the counter. With the counter at 3, a floor of 5 sets it to 5, while a
    /// floor of 2 leaves it at 3.
    /// </summary>
    public void EnsureDescriptionBirthSequenceAtLeast(int floor)
    {
        if (floor > _nextDescriptionBirthSequence)
            _nextDescriptionBirthSequence = floor;
    }
    
    public BeatData CloneDeep()
    {
        var newBeat = new BeatData(BeatId.New(), Title, Description, Tags.CloneShallow());
        newBeat.Shifts.AddRange(Shifts.Items.Select(shift => shift.CloneDeep()).ToList());
        newBeat.DescriptionFormats.AddRange(DescriptionFormats.Items.Select(format => format.CloneDeep()).ToList());
        // Without this the copy's counter would restart at 1 instead of continuing from the
        // original's value.
        newBeat.EnsureDescriptionBirthSequenceAtLeast(_nextDescriptionBirthSequence);
        return newBeat;
    }

    public IEnumerable<string> SearchableText()
    {
        yield return Title;
        yield return Description;
    }

    public IdentityTrack<TagShift> Shifts { get; } = TrackFactory.NewIdentityStack<TagShift>();
    
}
