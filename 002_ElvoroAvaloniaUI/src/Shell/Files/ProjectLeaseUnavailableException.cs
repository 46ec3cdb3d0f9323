/*
 * IOException carrying a fixed message that the project is already open for writing in another
 * window, wrapping the cause.
 */
using System.IO;

namespace Elvoro.AvaloniaUI.Shell.Files;

internal sealed class ProjectLeaseUnavailableException : IOException
{
    internal ProjectLeaseUnavailableException(Exception innerException)
        : base(
            "The project is already open for writing in another Elvoro window.",
            innerException)
    {
    }
}
