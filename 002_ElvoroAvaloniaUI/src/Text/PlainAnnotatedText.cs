using Elvoro.Core.Structures.Tracks;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using System;
using System.Linq;

namespace Elvoro.AvaloniaUI.Text;

/// <summary>
/// Minimal in-memory <see cref="IAnnotatedText"/> used by the standalone text editor.
/// Wraps a plain string accessor pair and holds an annotation track in <see cref="Annotations"/>.
/// </summary>
public sealed class PlainAnnotatedText : IAnnotatedText
{
    private readonly Func<string> _get;
    private readonly Action<string> _set;
    private readonly Func<int>? _nextBirthSequence;
    private readonly Action<int>? _ensureBirthSequenceAtLeast;
    private int _localNextBirthSequence = 1;

    /// <summary>The live annotation list. Callers may add or remove annotations directly.</summary>
    public IdentityTrack<TextAnnotation> Annotations { get; } = TrackFactory.NewIdentityStack<TextAnnotation>();

    /// <summary>
    /// Creates a plain annotated text backed by the given property accessors.
    /// </summary>
    /// <param name="get">Returns the current text.</param>
    /// <param name="set">Applies a new text value.</param>
    /// <param name="formats">Optional pre-existing format track. A new empty track is created when omitted.</param>
    /// <param name="nextBirthSequence">Optional external allocator for format <c>BirthSequence</c> values. A local counter is used when omitted.</param>
    /// <param name="ensureBirthSequenceAtLeast">Optional external allocator floor setter. The local counter is raised when omitted.</param>
    public PlainAnnotatedText(
        Func<string> get,
        Action<string> set,
        IdentityTrack<FormatSpan>? formats = null,
        Func<int>? nextBirthSequence = null,
        Action<int>? ensureBirthSequenceAtLeast = null)
    {
        _get = get;
        _set = set;
        Formats = formats ?? TrackFactory.NewIdentityStack<FormatSpan>();
        _nextBirthSequence = nextBirthSequence;
        _ensureBirthSequenceAtLeast = ensureBirthSequenceAtLeast;
    }

    /// <summary>
    /// Clone constructor: the text lives in a captured local, so the clone never writes back
    /// through the source's accessors, and birth sequences always come from the local counter.
    /// </summary>
    private PlainAnnotatedText(string seed, IdentityTrack<FormatSpan> formatsClone, int birthSequenceFloor)
    {
        string buffer = seed;
        _get = () => buffer;
        _set = value => buffer = value;
        Formats = formatsClone;
        _localNextBirthSequence = birthSequenceFloor;
    }

    public string Text
    {
        get => _get();
        set => _set(value);
    }

    public IdentityTrack<FormatSpan> Formats { get; }

    /// <summary>
    /// Post-increment hands out the current value and then advances, so a fresh local counter
    /// yields 1, 2, 3 and so on.
    /// </summary>
    public int NextBirthSequence() => _nextBirthSequence is null ? _localNextBirthSequence++ : _nextBirthSequence();

    /// <summary>
    /// Only ever raises the local counter; a floor at or below the next value is ignored, so values
    /// already handed out are not reissued.
    /// </summary>
    public void EnsureBirthSequenceAtLeast(int floor) =>
        (_ensureBirthSequenceAtLeast is null ? (Action<int>)(value => { if (value > _localNextBirthSequence) { _localNextBirthSequence = value; } }) : _ensureBirthSequenceAtLeast)(floor);

    /// <summary>
    /// The copy gets deep-cloned formats and its own buffer; annotations are not carried over.
    /// </summary>
    public IAnnotatedText CloneAnnotatedText()
    {
        IdentityTrack<FormatSpan> formats = TrackFactory.NewIdentityStack<FormatSpan>();
        formats.AddRange(Formats.Items.Select(format => format.CloneDeep()).ToList());
        // The clone's counter starts one past the highest existing BirthSequence, so spans formats
        // at 3 and 7 give a floor of 8 and new formats never collide with cloned ones; with no
        // formats it starts at 1.
        int nonOverlappingFloor = Formats.Items.Count == 0
            ? 1
            : Formats.Items.Max(format => format.BirthSequence) + 1;
        return new PlainAnnotatedText(Text, formats, nonOverlappingFloor);
    }
}
