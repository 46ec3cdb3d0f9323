/*
 * Holds a scene's prose, its annotations, format spans, comments and snapshots, the lists of
 * checked and dismissed beat ids, and a birth sequence counter. Both CloneDeep overloads run
 * through CloneCore, which deep-copies every track item, copies both beat id lists and carries the
 * counter forward. When a remap dictionary is given, beat ids are translated through it and ids
 * absent from it are dropped, so the copy refers only to beats the map covers.
 */
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Workspace.Items.Scenes.Draft;

public sealed class SceneDraft : IDeepCloneable<SceneDraft>,
                                 IDraftDocument,
                                 IAnnotatedText
{
    private int _nextBirthSequence = 1;
    
    /// <summary>
    /// Null, empty or whitespace-only text counts as having no prose.
    /// </summary>
    public bool HasProse => !string.IsNullOrWhiteSpace(Text);
    /// <summary>
    /// Post-increment: returns 1 on the first call, then 2, and so on.
    /// </summary>
    public int NextBirthSequence() => _nextBirthSequence++;
    public void EnsureBirthSequenceAtLeast(int floor)
    {
        if (floor > _nextBirthSequence)
            _nextBirthSequence = floor;
    }
    
    public string                                          Text        { get; set; } = string.Empty;
    public IdentityTrack<TextAnnotation>                   Annotations { get; } = TrackFactory.NewIdentityStack<TextAnnotation>();
    public IdentityTrack<FormatSpan>                       Formats     { get; } = TrackFactory.NewIdentityStack<FormatSpan>();
    public IdentityTrack<DraftComment>                     Comments    { get; } = TrackFactory.NewIdentityStack<DraftComment>();
    public IdentityTrack<DraftSnapshot>                    Snapshots   { get; } = TrackFactory.NewIdentityStack<DraftSnapshot>();
    public List<BeatId>                                    CheckedBeatIds   { get; } = [];
    public List<BeatId>                                    DismissedBeatIds { get; } = [];
    
    public SceneDraft CloneDeep() => CloneCore(null);

    public SceneDraft CloneDeep(IReadOnlyDictionary<BeatId, BeatId> beatIdRemap) => CloneCore(beatIdRemap);

    private SceneDraft CloneCore(IReadOnlyDictionary<BeatId, BeatId>? beatIdRemap)
    {
        var draft = new SceneDraft
                    {
                        Text = Text
                    };
        draft.Annotations.AddRange(Annotations.Items.Select(a => a.CloneDeep()).ToList());
        draft.Formats.AddRange(Formats.Items.Select(f => f.CloneDeep()).ToList());
        draft.Comments.AddRange(Comments.Items.Select(c => c.CloneDeep()).ToList());
        draft.Snapshots.AddRange(Snapshots.Items.Select(s => s.CloneDeep()).ToList());
        draft.CheckedBeatIds.AddRange(RemapBeatIds(CheckedBeatIds, beatIdRemap));
        draft.DismissedBeatIds.AddRange(RemapBeatIds(DismissedBeatIds, beatIdRemap));
        // Keeps the copy's counter at the original's value so it doesn't restart at 1.
        draft.EnsureBirthSequenceAtLeast(_nextBirthSequence);
        return draft;
    }
    
    private static IEnumerable<BeatId> RemapBeatIds(IEnumerable<BeatId> beatIds, IReadOnlyDictionary<BeatId, BeatId>? beatIdRemap)
    {
        // A null map, as passed by the parameterless CloneDeep, keeps every id unchanged.
        if (beatIdRemap is null)
            return beatIds;

        // Ids missing from the map are dropped rather than kept. With the map {A→A2}, the list [A,
        // B] becomes [A2]. The query is lazy, but AddRange in CloneCore enumerates it at once.
        return beatIds.Where(beatIdRemap.ContainsKey).Select(id => beatIdRemap[id]);
    }

    /// <summary>
    /// Gives a full deep copy with no beat id remapping, returned as the interface type.
    /// </summary>
    public IAnnotatedText CloneAnnotatedText() => CloneDeep();
}
