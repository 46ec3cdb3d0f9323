using Elvoro.AppDomain.Text.Annotations;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.AppDomain.Workspace.Items.Scenes.Draft;

/// <summary>
/// A draft document is annotatable content that additionally carries
/// its reader comments and version snapshots.
/// </summary>
public interface IDraftDocument : IAnnotatedText
{
    /// <summary>
    /// Comments and Snapshots are per-document tracks, so cloning or recycling a draft has to carry
    /// them along with the annotations.
    /// </summary>
    IdentityTrack<DraftComment> Comments { get; }
    IdentityTrack<DraftSnapshot> Snapshots { get; }
}
