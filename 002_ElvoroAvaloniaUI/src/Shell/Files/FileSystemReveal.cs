/*
 * Opens the platform file manager at a path. On Windows it opens Explorer with the item selected,
 * on macOS it runs open -R, and elsewhere it opens the folder itself or the item's parent folder
 * through the shell. Any exception is swallowed.
 */
namespace Elvoro.AvaloniaUI.Shell.Files;

public static class FileSystemReveal
{
    public static void Reveal(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // The path is put in quotes inside the single argument string, after /select,.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"")
                {
                    UseShellExecute = true,
                });
            }
            else if (OperatingSystem.IsMacOS())
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("open")
                {
                    ArgumentList = { "-R", path },
                    UseShellExecute = false,
                });
            }
            else
            {
                // On other systems a file path is replaced by its parent folder. A path with no
                // parent does nothing.
                var target = System.IO.Directory.Exists(path)
                    ? path
                    : System.IO.Path.GetDirectoryName(path);

                if (string.IsNullOrWhiteSpace(target))
                    return;

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = target,
                    UseShellExecute = true,
                });
            }
        }
        catch (System.Exception)
        {
            // Revealing is a convenience; a platform or session without an
            // available file revealer is ignored.
        }
    }
}
