using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.AppDomain.Text.Annotations;

/// <summary>
/// An annotatable body of content: discovery notes and now also draft documents. The
/// shared annotation machinery (birth sequence, clone, promote) operates over this
/// surface so it serves both kinds.
/// </summary>
public interface IAnnotatedText
{
    /// <summary>
    /// Annotation and format spans point into this text, so changing it without moving those spans
    /// leaves them out of place.
    /// </summary>
    string Text { get; set; }
    IdentityTrack<TextAnnotation> Annotations { get; }
    IdentityTrack<FormatSpan> Formats { get; }

    /// <summary>
    /// The clone must raise its birth-sequence floor above the copied annotations so new
    /// annotations never reuse their numbers.
    /// </summary>
    IAnnotatedText CloneAnnotatedText();

    /// <summary>Advances and returns this content's next annotation-birth sequence number.</summary>
    int NextBirthSequence();

    /// <summary>
    /// Raises the birth-sequence dispenser so it will never reissue a value below
    /// <paramref name="floor"/> — used to recover the dispenser high-water mark when
    /// scanning persisted annotations, and to step past the max when cloning a body.
    /// </summary>
    void EnsureBirthSequenceAtLeast(int floor);
}
