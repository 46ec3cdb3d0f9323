/*
 * Writes a file by putting the bytes into a uniquely named temporary file beside the destination,
 * flushing it to disk, and only then moving it over the destination. Text takes the same path as
 * UTF-8 without a byte order mark. On any failure the temporary file is deleted and the exception
 * rethrown.
 */
using System.IO;
using System.Text;

namespace Elvoro.AppDomain.GlobalSupport;

public static class AtomicFileWriter
{
  private static readonly UTF8Encoding Utf8WithoutByteOrderMark = new(false);
  private const string TemporaryFileSuffix = ".atomictmp";

  public static void WriteAllBytes(string destinationPath, byte[] bytes)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
    ArgumentNullException.ThrowIfNull(bytes);
    var temporaryPath = BuildTemporaryPath(destinationPath);

    try
    {
      // CreateNew throws rather than overwriting if that temporary path already exists.
      using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
      {
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush(flushToDisk: true);
      }

      // The using block has already closed the stream, so the move sees a complete, released file.
      File.Move(temporaryPath, destinationPath, overwrite: true);
    }
    catch
    {
      // Remove only this operation's unique temporary file; the destination remains untouched.
      BestEffortPathCleanup.DeleteFile(temporaryPath);
      throw;
    }
  }

  public static void WriteAllText(string destinationPath, string text)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
    ArgumentNullException.ThrowIfNull(text);
    WriteAllBytes(destinationPath, Utf8WithoutByteOrderMark.GetBytes(text));
  }

  private static string BuildTemporaryPath(string destinationPath)
  {
    // A writer-private suffix cannot collide with another writer's in-flight file.
    return $"{destinationPath}.{Guid.NewGuid():N}{TemporaryFileSuffix}";
  }
}
