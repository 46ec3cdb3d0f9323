/*
 * Writes a package to a zip file at an absolute path without leaving a half-written file under the
 * final name. Entries are written to a randomly named file in the destination directory, and that
 * file is reopened and read back book by book. It is moved to the final name only if every read
 * succeeds. The finally block always asks BestEffortPathCleanup to delete the temporary path,
 * which after a successful move no longer exists.
 */
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Elvoro.AppDomain.GlobalSupport;
using Elvoro.Viewer.Contracts;

namespace Elvoro.Persistence.ViewerArtifact;

public sealed class ViewerArtifactPublisher
{
   private const int ArchiveBufferSize = 4096;
   /// <summary>
   /// January 1, 1980 is the earliest date the zip format's DOS time fields can hold; a fixed stamp
   /// keeps the write time out of every entry.
   /// </summary>
   private static readonly System.DateTimeOffset ZipTimestamp =
      new System.DateTimeOffset (1980, 1, 1, 0, 0, 0, System.TimeSpan.Zero);

   public async Task PublishAsync (ViewerArtifactPackage package, string destinationPath,
      CancellationToken cancellationToken = default)
   {
      System.ArgumentNullException.ThrowIfNull (package);
      System.ArgumentException.ThrowIfNullOrWhiteSpace (destinationPath);
      // Relative paths are rejected instead of being resolved against the current directory.
      if (!Path.IsPathFullyQualified (destinationPath))
         throw new System.ArgumentException ("Viewer artifact destination must be absolute.", nameof (destinationPath));

      var finalPath = Path.GetFullPath (destinationPath);
      var directory = Path.GetDirectoryName (finalPath)
         ?? throw new System.ArgumentException ("Viewer artifact destination has no parent.", nameof (destinationPath));
      if (!Directory.Exists (directory))
         throw new DirectoryNotFoundException ($"Viewer artifact directory does not exist: '{directory}'.");
      cancellationToken.ThrowIfCancellationRequested();

      // Keeping the temporary file in the destination directory puts it on the same volume, so the
      // later move is a rename.
      var temporaryPath = Path.Combine (directory, $".thrv-{System.Guid.NewGuid():N}.tmp");
      try
      {
         await WriteArchiveAsync (temporaryPath, package, cancellationToken).ConfigureAwait (false);
         cancellationToken.ThrowIfCancellationRequested();
         ValidatePublishedArchive (temporaryPath);
         cancellationToken.ThrowIfCancellationRequested();
         // With overwrite false, an existing file at the final path makes this throw, and the
         // temporary file is still removed in finally.
         File.Move (temporaryPath, finalPath, false);
      }
      finally
      {
         BestEffortPathCleanup.DeleteFile (temporaryPath);
      }
   }

   /// <summary>
   /// Mirrors the conditions in BuildEntries: library only when the section is included, review
   /// spec only when the manifest flags it. Any reader or cross-section failure propagates and
   /// skips the move.
   /// </summary>
   private static void ValidatePublishedArchive (string temporaryPath)
   {
      using var source = new FileStream (temporaryPath, FileMode.Open, FileAccess.Read, FileShare.Read,
         ArchiveBufferSize, FileOptions.SequentialScan);
      using var archive = ViewerArtifactArchive.Open (source, true);
      archive.ReadAssets();
      foreach (var book in archive.Manifest.Books)
      {
         archive.ReadSceneDetails (book.BookId);
         archive.ReadWorkspace (book.BookId);
         archive.ReadSceneReadSnapshot (book.BookId);
         if (archive.Includes (ViewerSectionKind.Library)) archive.ReadLibrary (book.BookId);
         if (book.HasReviewSpec) archive.ReadReviewSpec (book.BookId);
         archive.ValidateCrossSection (book.BookId);
      }
   }

   private static async Task WriteArchiveAsync (string temporaryPath, ViewerArtifactPackage package,
      CancellationToken cancellationToken)
   {
      var entries = package.BuildEntries();
      cancellationToken.ThrowIfCancellationRequested();
      // CreateNew fails rather than reuse a file that already has the temporary name.
      await using var stream = new FileStream (temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite,
         FileShare.None, ArchiveBufferSize,
         FileOptions.SequentialScan | FileOptions.Asynchronous);
      // leaveOpen is true so disposing the archive, which writes the central directory, does not
      // close the stream before the flushes below.
      using (var archive = new ZipArchive (stream, ZipArchiveMode.Create, true, System.Text.Encoding.UTF8))
      {
         foreach (var entry in entries)
            await WriteEntryAsync (archive, entry.EntryName, entry.Content, cancellationToken).ConfigureAwait (false);
      }
      await stream.FlushAsync (cancellationToken).ConfigureAwait (false);
      // Flush(true) also asks the operating system to write its buffers to disk before validation
      // and the move.
      stream.Flush (true);
   }

   private static async Task WriteEntryAsync (ZipArchive archive, string entryName, System.ReadOnlyMemory<byte> bytes,
      CancellationToken cancellationToken)
   {
      var zipEntry = archive.CreateEntry (entryName, CompressionLevel.Optimal);
      zipEntry.LastWriteTime = ZipTimestamp;
      await using var target = zipEntry.Open();
      await target.WriteAsync (bytes, cancellationToken).ConfigureAwait (false);
   }
}
