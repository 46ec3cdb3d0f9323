/*
 * A trait pairs a shared TraitKey with its own display text, images, annotations and format spans,
 * and hands out increasing birth sequence numbers from a private counter. Its clone methods build
 * fresh annotation and format stacks of deep-cloned items and share image items through a shallow
 * track copy. They also carry the counter over, so a copy never issues a number below the
 * original's next one.
 */
using System.Linq;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.BaseClasses;

namespace Elvoro.AppDomain.Library.Tags.TagItems;

public class Trait :
    Identity<Trait, TraitId>,
    ITagItem<Trait>, IAnnotatedText
{
    public Trait(
        TraitId id,
        TraitKey key,
        string displayText,
        IdentityTrack<ImageAsset> images,
        IdentityTrack<TextAnnotation> annotations)
        : base(id)
    {
        Key = key;
        Images = images;
        DisplayText = displayText;
        Annotations = annotations;
        // Formats is not a constructor parameter, so every new trait starts with an empty format
        // stack; the clone methods fill it afterwards.
        Formats = TrackFactory.NewIdentityStack<FormatSpan>();
    }

    public Trait(TraitKey key)
        : this(
            TraitId.New(),
            key, 
            string.Empty,
            TrackFactory.NewIdentityStack<ImageAsset>(),
            TrackFactory.NewIdentityStack<TextAnnotation>()) { }

    /// <summary>
    /// Starts at 1; NextBirthSequence returns the current value and then increments it, so the
    /// first two calls yield 1 and 2.
    /// </summary>
    private int _nextBirthSequence = 1;

    public TraitKey Key { get; }

    public IdentityTrack<ImageAsset> Images { get; set; }
    public string DisplayText { get; set; }
    public IdentityTrack<TextAnnotation> Annotations { get; }
    public IdentityTrack<FormatSpan> Formats { get; }

    public string Name
    {
        get => Key.Name;
        // Writes through to the key object, which CloneDeep and CloneShallow pass to the copy
        // as-is, so renaming one trait renames every trait holding that same key.
        set => Key.Name = value;
    }
    string IAnnotatedText.Text
    {
        get => DisplayText;
        set => DisplayText = value;
    }
    public int NextBirthSequence() => _nextBirthSequence++;
    public void EnsureBirthSequenceAtLeast(int floor)
    {
        // Only raises the counter: with the counter at 3, a floor of 5 sets it to 5 and a floor of
        // 2 leaves it at 3.
        if (floor > _nextBirthSequence)
            _nextBirthSequence = floor;
    }

    ITagItem ITagItem.CloneDeep() => CloneDeep();

    public Trait CloneDeep()
    {
        IdentityTrack<TextAnnotation> annotations = TrackFactory.NewIdentityStack<TextAnnotation>();
        annotations.AddRange([.. Annotations.Items.Select(
            annotation => annotation.CloneDeep())]);

        // The copy gets a fresh Id but the same key object.
        Trait clone = new(
            TraitId.New(),
            Key,
            DisplayText,
            Images.CloneShallow(),
            annotations);

        clone.Formats.AddRange([.. Formats.Items.Select(
                format => format.CloneDeep())]);
        clone.EnsureBirthSequenceAtLeast(_nextBirthSequence);

        return clone;
    }

    public Trait CloneShallow()
        => CloneShallowWithKey(Key);

    /// <summary>
    /// Keeps this trait's Id while swapping the key; annotations and formats are still deep-cloned
    /// here, and only image items are shared.
    /// </summary>
    public Trait CloneShallowWithKey(TraitKey newKey)
    {
        IdentityTrack<TextAnnotation> annotations = TrackFactory.NewIdentityStack<TextAnnotation>();
        annotations.AddRange([.. Annotations.Items.Select(
            annotation => annotation.CloneDeep())]);

        Trait clone = new(
            Id,
            newKey,
            DisplayText,
            Images.CloneShallow(),
            annotations);

        clone.Formats.AddRange([.. Formats.Items.Select(
            format => format.CloneDeep())]);
        clone.EnsureBirthSequenceAtLeast(_nextBirthSequence);

        return clone;
    }

    public IAnnotatedText CloneAnnotatedText() => CloneDeep();
}
