/*
 * Thread roles; the JSON context writes them with an enum converter, nullable too.
 */
namespace Elvoro.Viewer.Contracts.Library;

public enum ViewerThreadRole
{
    /// <summary>
    /// Unknown is the zero value, so default(ViewerThreadRole) yields it.
    /// </summary>
    Unknown,
    TransitionLike,
    UserControlled,
}
