/*
 * Immutable record holding one scene's book, title, story path and text.
 */
namespace Elvoro.Persistence.ViewerArtifact
{
    public sealed record ReviewSnapshotScene(
        Guid BookId,
        string BookName,
        string Title,
        string? StoryPath,
        string Text);
}
