/*
 * Something that can commit all of its pending edits in one call.
 */
namespace Elvoro.AvaloniaUI.Library.ViewModels;

internal interface ICommittable
{
    void CommitAllEdits();
}
