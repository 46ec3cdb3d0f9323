using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Workspace.Items.Focuses;

/// <summary>
/// A story branch: the edge from one focus to another. The same instance is stored in the source's
/// <see cref="Focus.Outgoing"/> and the target's <see cref="Focus.Incoming"/>. It keeps only focus
/// ids, and its merge point as an offset local to the target focus, so it stays valid when the target
/// moves.
/// </summary>
public class FocusConnect : Identity<FocusConnect, FocusConnectId>, ICloneable<FocusConnect>
{
    public FocusConnect(FocusConnectId id, FocusId fromId, FocusId toId, int mergeOffset, string connectReason)
        : this(id, fromId, toId, mergeOffset, connectReason, TrackFactory.NewIdentityStack<ConsequenceData>())
    {
    }

    private FocusConnect(
        FocusConnectId id,
        FocusId fromId,
        FocusId toId,
        int mergeOffset,
        string connectReason,
        IdentityTrack<ConsequenceData> consequences)
        : base(id)
    {
        FromId = fromId;
        ToId = toId;
        MergeOffset = mergeOffset;
        ConnectReason = connectReason ?? string.Empty;
        Consequences = consequences;
    }

    /// <summary>
    /// Connects at the target's start.
    /// </summary>
    public FocusConnect(Focus from, Focus to)
        : this(from, to, to.Start)
    {
    }

    /// <summary>
    /// Connects at an absolute merge index, stored as an offset from the target's start.
    /// </summary>
    public FocusConnect(Focus from, Focus to, int mergeIndex)
        : this(FocusConnectId.New(), from.Id, to.Id, mergeIndex - to.Start, string.Empty)
    {
    }

    public FocusId FromId { get; set; }

    public FocusId ToId { get; set; }

    /// <summary>
    /// Where the branch merges into the target, counted from the target's start; a valid offset lies
    /// in 0 to the target's length minus one.
    /// </summary>
    public int MergeOffset { get; set; }

    /// <summary>
    /// The consuming scene's inbound rationale for taking this branch; empty when none is given.
    /// </summary>
    public string ConnectReason { get; set; }

    /// <summary>What taking this branch does to the story's tags.</summary>
    public IdentityTrack<ConsequenceData> Consequences { get; }

    /// <summary>
    /// The absolute merge index in <paramref name="destination"/>, the focus this connect leads to.
    /// </summary>
    public int MergeIndexIn(Focus destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        return destination.Start + MergeOffset;
    }

    /// <summary>
    /// Keeps the id; the consequence track is copied, the consequences in it are shared.
    /// </summary>
    public FocusConnect CloneShallow() =>
        new(Id, FromId, ToId, MergeOffset, ConnectReason, Consequences.CloneShallow());
}
