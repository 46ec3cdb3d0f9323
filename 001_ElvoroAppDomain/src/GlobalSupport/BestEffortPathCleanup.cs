using System.IO;

namespace Elvoro.AppDomain.GlobalSupport;

/// <summary>
/// Deletes paths where failure is tolerable, swallowing only IO and access errors; other exceptions
/// still propagate.
/// </summary>
public static class BestEffortPathCleanup
{
  public static void DeleteFile(string path)
  {
    try
    {
      if (File.Exists(path))
        File.Delete(path);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      // Best-effort cleanup must never obscure the caller's original result or exception.
    }
  }

  public static void DeleteDirectoryTree(string path)
  {
    try
    {
      // A missing directory is a no-op, so calling this twice is harmless.
      if (Directory.Exists(path))
        Directory.Delete(path, recursive: true);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      // Best-effort cleanup must never obscure the caller's original result or exception.
    }
  }
}
