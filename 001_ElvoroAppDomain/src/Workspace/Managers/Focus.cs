using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Composites;

namespace Elvoro.AppDomain.Workspace.Managers;

/// <summary>
/// Represents a foundational story component that is the temporal and spatial framework where scenes exist. Every
/// scene fits into one focus, and focus positions —Start, and Length— are absolute, never relative to a parent scene.
/// </summary>
public class Focus : GridIdentity<FocusId>, ISegment<Focus>, IResizable<Focus>
{
    /// <summary>
    /// Fallback text returned by both ChoiceLabel overloads when no inbound connect has a non-blank
    /// reason.
    /// </summary>
    private const string UnlabeledPathLabel = "Unlabeled path";

    public Focus(
        FocusId id,
        int start,
        int length,
        FocusType type,
        string concept,
        ItemColor color,
        SegmentTrack<WorkspaceScene> scenes,
        IdentityTrack<FocusConnect> outgoing,
        IdentityTrack<FocusConnect> incoming) : base(id)
    {
        Start = start;
        Length = length;
        Scenes = scenes;
        Concept = concept;
        Color = color;
        Outgoing = outgoing;
        Incoming = incoming;
        Type = type;

        // The scenes track must arrive with movement and resize policies already set, so a focus
        // is never built around a track that cannot move or resize its scenes.
        if (Scenes.TrackPositionPolicy == null)
            throw new ArgumentException("Move policy is required for the focus.");
        if (!Scenes.TrackPositionPolicy.AllowMovement)
            throw new ArgumentException("Move policy must allow movement for the focus.");
        if (Scenes.ItemResizePolicy == null)
            throw new ArgumentException("Resize item policy is required for the focus.");

        // A focus may never be shorter than the visible space of its scenes track; AllowSize
        // applies the same floor before a resize.
        ArgumentOutOfRangeException.ThrowIfLessThan(length, SpaceLength);

        // Start and length are stored twice, on the focus and on its scenes track, so the two must
        // agree here or positions would drift between them.
        if (Scenes.Start != start)
            throw new ArgumentException(
                $"Scenes track start ({Scenes.Start}) must match the focus start ({start}).",
                nameof(scenes));

        if (Scenes.Extent != length)
            throw new ArgumentException(
                $"Scenes track extent ({Scenes.Extent}) must match the focus length ({length}).",
                nameof(scenes));
    }

    /// <summary>
    /// Creates a fresh focus with a new id, empty concept, default color and empty connect stacks;
    /// the scenes track is built to span exactly the given start and length, so the constructor
    /// checks pass.
    /// </summary>
    public Focus(
        int start,
        int length,
        FocusType type) : this(
            FocusId.New(),
            start,
            length,
            type,
            string.Empty,
            new ItemColor(),
            TrackFactory.NewAllModifySeg<WorkspaceScene>(16, length, start),
            TrackFactory.NewIdentityStack<FocusConnect>(),
            TrackFactory.NewIdentityStack<FocusConnect>())
    {
    }

    public Focus(
        int start,
        int length,
        FocusType type,
        ItemColor color) : this(
            FocusId.New(),
            start,
            length,
            type,
            string.Empty,
            color,
            TrackFactory.NewAllModifySeg<WorkspaceScene>(16, length, start),
            TrackFactory.NewIdentityStack<FocusConnect>(),
            TrackFactory.NewIdentityStack<FocusConnect>())
    {
    }

    /// <summary>
    /// The span or 'space' that the user sees.
    /// </summary>
    public int SpaceLength
    {
        get => Scenes.SpaceLength;
    }

    /// <summary>
    /// The Span or distance of time the focus occupies in the overall narrative.,
    /// </summary>
    public int Length { get; }

    /// <summary>
    /// The point or 'earliest' time the focus occupies in the overall narrative.
    /// </summary>
    public int Start { get; }

    public HalfOpenRange Range
    {
        get => new(Start, Length);
    }

    /// <summary>
    /// A user-settable category for the focus, such as Location, Memory, Emotion, or Time.
    /// </summary>
    public FocusType Type
    {
        get;
        private set;
    }

    public void SetType(FocusType type)
    {
        Type = type;
    }

    /// <summary>
    /// The story branches (FocusConnect 'edges' or paths) that lead out of this focus. There must be no outgoing
    /// FocusConnects that overlap in time; every outgoing connect must be uniquely placed. Implemenations are
    /// responsible for preventing this. There can only ever be one focus with No outgoing FocusConnects. All other
    /// foci must have some. (THIS IS THE CONCERN OF THE MANAGER.)
    /// </summary>
    public IdentityTrack<FocusConnect> Outgoing
    {
        get;
    }

    /// <summary>
    /// The story branches (FocusConnect 'edges' or paths) that feed into this focus. There can be more than one
    /// incoming FocusConnect.
    /// </summary>
    public IdentityTrack<FocusConnect> Incoming
    {
        get;
    }

    /// <summary>
    /// One sentence which summarizes the focus. Such as: "The Baby doll had been easy work. I picked it up and it felt
    /// heavy in my hand".
    /// </summary>
    public string Concept
    {
        get;
        set;
    }

    public ItemColor Color
    {
        get;
        set;
    }

    public SegmentTrack<WorkspaceScene> Scenes
    {
        get;
    }

    /// <summary>
    /// Presentation label for a choice button on the source scene's forward edge.
    /// Author-facing; distinct from <see cref="Concept"/> (focus topic) and
    /// <see cref="FocusConnect.ConnectReason"/> (consuming scene's inbound rationale).
    /// </summary>
    public string ChoiceLabel()
    {
        // Character foci always show a fixed label, whatever their inbound reasons say.
        if (Type == FocusType.Character)
            return "Character route";

        // With several inbound connects only the first one's reason is used; with none, the
        // fallback label is returned.
        string? label = Incoming.Items.FirstOrDefault()?.ConnectReason;
        if (!string.IsNullOrWhiteSpace(label))
            return label;

        return UnlabeledPathLabel;
    }

    /// <summary>
    /// Resolves the choice label for a specific fork source. The connect from that source wins;
    /// when there is none, the first inbound connect here is used.
    /// Used when a host scene has multiple forward edges and each needs its own label.
    /// </summary>
    public string ChoiceLabel(FocusId forkSourceId)
    {
        if (Type == FocusType.Character)
            return "Character route";

        // Falls back to the first inbound connect when none comes from the fork source, so a label
        // is found whenever any inbound connect exists.
        FocusConnect? source = Incoming.Items.FirstOrDefault(connect => connect.FromId == forkSourceId)
            ?? Incoming.Items.FirstOrDefault();
        string? label = source?.ConnectReason;
        if (!string.IsNullOrWhiteSpace(label))
            return label;

        return UnlabeledPathLabel;
    }

    public List<SceneData> GetSceneData()
    {
        // Distinct removes entries shared by several scenes; order follows the first appearance
        // across scenes.
        return Scenes.Items
            .SelectMany(c => c.GetAllSceneData())
            .Distinct()
            .ToList();
    }

    public List<BaseTag> GetAllTags()
    {
        return Scenes.Items
            .SelectMany(c => c.GetAllTags())
            .Distinct()
            .ToList();
    }

    public List<TagType> GetAllTagTypes()
    {
        return Scenes.Items
            .SelectMany(c => c.GetAllTagTypes())
            .Distinct()
            .ToList();
    }
    
    // ==========================
    // ===== IsSegment Stuff ====
    // ==========================

    public bool AllowSize(int newLength)
    {
        // Rejects lengths below the visible space first, matching the constructor's minimum,
        // before the track policy is consulted.
        if (newLength < SpaceLength)
            return false;
        // The track's extent policy has the final say, for example refusing a length that would
        // cut off existing scenes.
        var result = Scenes.TrackExtentPolicy.CanResizeTrack(Scenes, newLength);
        return result.Success;
    }

    public Focus WithLength(int newLength)
    {
        return CloneWith(Start, newLength);
    }

    public Focus WithStart(int newStart)
    {
        return CloneWith(newStart, Length);
    }

    public Focus CloneShallow()
    {
        return CloneWith(Start, Length);
    }

    /// <summary>
    /// Returns a new Focus with the same id rather than changing this one; Start and Length are
    /// read-only, so every move or resize goes through here.
    /// </summary>
    private Focus CloneWith(int start, int length)
    {
        // The scenes track is cloned and adjusted to the new start and length before construction,
        // because the constructor throws unless track and focus agree.
        var clone = Scenes.CloneShallow();
        if (clone.Start != start)
        {
            clone.SetStart(start);
        }
        if (clone.Extent != length)
        {
            clone.SetExtent(length);
        }
        // Connect stacks are cloned shallowly, so the clone's tracks are separate while the
        // FocusConnect items inside them are shared with the original.
        return new Focus(
            Id,
            start,
            length,
            Type,
            Concept,
            Color,
            clone,
            Outgoing.CloneShallow(),
            Incoming.CloneShallow()
        );
    }
}
