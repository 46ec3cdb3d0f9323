/*
 * Wraps one response target key to record it as a favorite.
 */
namespace Elvoro.Viewer.Contracts.Review;

public sealed record ViewerReaderFavorite(ViewerResponseTargetKey Target)
;
