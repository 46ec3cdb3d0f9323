using Elvoro.AppDomain.GlobalSupport.Interfaces;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Library.Background;

/// <summary>
/// One note in the shared Background library: a title, embedded images and its own prose
/// <see cref="BackgroundNoteDraft"/>.
/// </summary>
public class BackgroundNote : Identity<BackgroundNote, BackgroundNoteId>, IBackgroundNoteExplore, IDeepCloneable<BackgroundNote>, IFreelyNamed, IRecyclable
{
    public BackgroundNote(BackgroundNoteId id, string title)
        : base(id)
    {
        Title = title;
        Images = TrackFactory.NewIdentityStack<ImageAsset>();
        Draft = new BackgroundNoteDraft();
    }

    public BackgroundNote()
        : this(BackgroundNoteId.New(), string.Empty)
    {
    }

    /// <summary>The non-unique title of this note.</summary>
    public string Title { get; set; }

    /// <summary>The embedded images.</summary>
    public IdentityTrack<ImageAsset> Images { get; }

    /// <summary>Prose native to this note.</summary>
    public BackgroundNoteDraft Draft { get; private set; }

    /// <summary>Alias for <see cref="Title"/>, so renaming this note renames its title.</summary>
    public string Name
    {
        get => Title;
        set => Title = value;
    }

    /// <summary>This note's searchable text: its <see cref="Title"/> and its <see cref="Draft"/> prose.</summary>
    public IEnumerable<string> SearchableText()
    {
        yield return Title;
        // Title is yielded first and prose second; callers search both together.
        yield return Draft.Text;
    }

    /// <summary>Whether <see cref="SearchableText"/> contains the query, using <see cref="TextSearch.ContainsQuery"/>.</summary>
    public bool ContainsText(string query) => TextSearch.ContainsQuery(SearchableText(), query);

    /// <summary>A copy with a fresh <see cref="BackgroundNoteId"/>, the same title and images, and a deep-cloned Draft.</summary>
    public BackgroundNote CloneDeep()
    {
        // The fresh Id keeps the clone apart from the source under identity comparison, while the
        // draft is deep-copied so edits do not flow back.
        var clone = new BackgroundNote(BackgroundNoteId.New(), Title)
        {
            Draft = Draft.CloneDeep()
        };
        // Image entries are added as the same instances, so the source and the clone share them.
        clone.Images.AddRange(Images.Items);
        return clone;
    }
}

/// <summary>A Background note's native prose draft — text, annotations, formats, comments,
/// snapshots.</summary>
public sealed class BackgroundNoteDraft : IDeepCloneable<BackgroundNoteDraft>, IDraftDocument
{
    /// <summary>
    /// Starts at 1; NextBirthSequence hands out values that only ever increase.
    /// </summary>
    private int _nextBirthSequence = 1;

    public string Text { get; set; } = string.Empty;

    public IdentityTrack<TextAnnotation> Annotations { get; } = TrackFactory.NewIdentityStack<TextAnnotation>();
    public IdentityTrack<FormatSpan> Formats { get; } = TrackFactory.NewIdentityStack<FormatSpan>();
    public IdentityTrack<DraftComment> Comments { get; } = TrackFactory.NewIdentityStack<DraftComment>();
    public IdentityTrack<DraftSnapshot> Snapshots { get; } = TrackFactory.NewIdentityStack<DraftSnapshot>();

    /// <summary>Whether this draft holds any non-blank text.</summary>
    public bool HasProse => !string.IsNullOrWhiteSpace(Text);

    public int NextBirthSequence() => _nextBirthSequence++;

    /// <summary>
    /// Only raises the counter, never lowers it, so a sequence number already handed out is not
    /// reissued.
    /// </summary>
    public void EnsureBirthSequenceAtLeast(int floor)
    {
        if (floor > _nextBirthSequence)
        {
            _nextBirthSequence = floor;
        }
    }

    public BackgroundNoteDraft CloneDeep()
    {
        // Text is copied first; each track below is filled with deep copies of its items, so the
        // clone shares none of them.
        var clone = new BackgroundNoteDraft
        {
            Text = Text
        };
        clone.Annotations.AddRange(Annotations.Items.Select(static annotation => annotation.CloneDeep()).ToList());
        clone.Formats.AddRange(Formats.Items.Select(static format => format.CloneDeep()).ToList());
        clone.Comments.AddRange(Comments.Items.Select(static comment => comment.CloneDeep()).ToList());
        clone.Snapshots.AddRange(Snapshots.Items.Select(static snapshot => snapshot.CloneDeep()).ToList());
        // Carries the counter over, so new items in the clone are numbered after those it copied.
        clone.EnsureBirthSequenceAtLeast(_nextBirthSequence);
        return clone;
    }

    /// <summary>
    /// Gives the deep copy as the annotated text, so what the caller receives is independent of
    /// this draft.
    /// </summary>
    public IAnnotatedText CloneAnnotatedText() => CloneDeep();
}
