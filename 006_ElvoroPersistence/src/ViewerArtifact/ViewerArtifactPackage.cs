/*
 * Builds an immutable viewer artifact from one or more book packages, an asset inventory and asset
 * payloads, and lays it out as named archive entries. Create checks its inputs and normalizes each
 * book by sorting its scene details, metrics, beat tags and relations. It then lists the manifest
 * sections and sorts the payloads by asset id. Next it builds a draft package and passes that
 * draft's BuildEntries output to ComputeArtifactId. The returned package carries the resulting id
 * in its manifest, and BuildEntries is also what ViewerArtifactPublisher writes to disk. The
 * single-book accessors all forward to the first book.
 */
using System;
using System.Collections.Generic;
using Elvoro.Viewer.Contracts;
using Elvoro.Viewer.Contracts.Library;
using Elvoro.Viewer.Contracts.Media;
using Elvoro.Viewer.Contracts.Workspace;

namespace Elvoro.Persistence.ViewerArtifact;

public sealed class ViewerArtifactPackage
{
   /// <summary>
   /// Sorted by AssetId when the package comes from Create; code outside the class gets only the
   /// read-only list below.
   /// </summary>
   private readonly ViewerArtifactAssetPayload[] _assetPayloads;

   private ViewerArtifactPackage (ViewerArtifactManifest manifest, ViewerArtifactBookPackage[] books,
      ViewerAssetInventory assetInventory, ViewerArtifactAssetPayload[] assetPayloads)
   {
      Manifest = manifest;
      // The wrapper blocks mutation through the list, but it still shares the array that Create
      // passes in.
      Books = System.Array.AsReadOnly (books);
      AssetInventory = assetInventory;
      _assetPayloads = assetPayloads;
   }

   public ViewerArtifactManifest Manifest { get; }

   public IReadOnlyList<ViewerArtifactBookPackage> Books { get; }

   /// <summary>
   /// Create rejects an empty book sequence, so this index holds for every package it returns.
   /// </summary>
   public ViewerArtifactBookPackage FirstBook => Books[0];

   public IReadOnlyList<ViewerSceneDetail> SceneDetails => FirstBook.SceneDetails;

   public WorkspaceViewerSnapshot WorkspaceSnapshot => FirstBook.WorkspaceSnapshot;

   public LibraryViewerSnapshot LibrarySnapshot => FirstBook.LibrarySnapshot;

   public ViewerSceneReadSnapshot SceneReadSnapshot => FirstBook.SceneReadSnapshot;

   public ViewerAssetInventory AssetInventory { get; }

   internal IReadOnlyList<ViewerArtifactAssetPayload> AssetPayloads => _assetPayloads;

   /// <summary>
   /// Returns null when the inventory lists the asset as unavailable, and throws
   /// KeyNotFoundException when the id is not listed at all. Single throws if an available asset
   /// has no payload or more than one payload.
   /// </summary>
   public ReadOnlyMemory<byte>? ReadAssetBytes (System.Guid assetId)
   {
      var asset =
         System.Linq.Enumerable.SingleOrDefault (AssetInventory.Assets, (ViewerAsset candidate) => candidate.AssetId == assetId)
         ?? throw new KeyNotFoundException ("Viewer asset identity is unknown.");
      if (!asset.IsAvailable) return null;
      return System.Linq.Enumerable.Single (_assetPayloads, (ViewerArtifactAssetPayload payload) => payload.AssetId == assetId)
         .Bytes.AsMemory();
   }

   /// <summary>
   /// Entry order is manifest, assets, then each book's files in Books order, then payloads in
   /// stored order. Because Create sorts books' contents and payloads, equal inputs give an
   /// identical entry list.
   /// </summary>
   internal IReadOnlyList<ViewerArtifactEntry> BuildEntries ()
   {
      var entries = new List<ViewerArtifactEntry>
      {
         new ViewerArtifactEntry ("manifest.json",
            new System.ReadOnlyMemory<byte> (ViewerArtifactJson.SerializeManifest (Manifest))),
         new ViewerArtifactEntry ("assets.json",
            new System.ReadOnlyMemory<byte> (ViewerArtifactJson.SerializeAssets (AssetInventory)))
      };

      foreach (var book in Books)
      {
         entries.Add (BookEntry (book, "scene-details.json",
            ViewerArtifactJson.SerializeSceneDetails (book.SceneDetails)));
         entries.Add (BookEntry (book, "workspace.json",
            ViewerArtifactJson.SerializeWorkspace (book.WorkspaceSnapshot)));
         entries.Add (BookEntry (book, "documents.json",
            ViewerArtifactJson.SerializeSceneReadSnapshot (book.SceneReadSnapshot)));
         // Checked once against the manifest, so library.json is written either for every book or
         // for none.
         if (Manifest.IncludedSections.Contains (ViewerSectionKind.Library))
            entries.Add (BookEntry (book, "library.json",
               ViewerArtifactJson.SerializeLibrary (book.LibrarySnapshot)));
         // review-spec.json is written only for books that carry a spec, which matches the
         // HasReviewSpec flag that Create sets in the manifest.
         if (book.ReviewSpec is not null)
            entries.Add (BookEntry (book, "review-spec.json",
               ViewerArtifactJson.SerializeReviewSpec (book.ReviewSpec)));
      }

      foreach (var payload in _assetPayloads)
         entries.Add (new ViewerArtifactEntry (payload.EntryName, payload.Bytes.AsMemory ()));
      return entries;
   }

   /// <summary>
   /// Names each per-book file through the contract helper using the book's id, so the same file
   /// name from two books maps to two distinct entries.
   /// </summary>
   private static ViewerArtifactEntry BookEntry (ViewerArtifactBookPackage book, string fileName, byte[] bytes) =>
      new ViewerArtifactEntry (ViewerArtifactContract.BookSectionEntryName (book.Book.BookId, fileName),
         new System.ReadOnlyMemory<byte> (bytes));

   internal static ViewerArtifactPackage Create (string projectDisplayName,
      System.Collections.Generic.IEnumerable<ViewerArtifactBookPackage> books, ViewerAssetInventory assetInventory,
      ViewerArtifactAssetPayload[] assetPayloads, IReadOnlyCollection<ViewerSectionKind> includedSections)
   {
      System.ArgumentNullException.ThrowIfNull (projectDisplayName);
      System.ArgumentNullException.ThrowIfNull (books);
      System.ArgumentNullException.ThrowIfNull (assetInventory);
      System.ArgumentNullException.ThrowIfNull (assetPayloads);
      System.ArgumentNullException.ThrowIfNull (includedSections);

      // A null book throws from NormalizeBook; an empty sequence throws here after projection.
      var normalizedBooks = System.Linq.Enumerable.ToArray (System.Linq.Enumerable.Select (books, NormalizeBook));
      if (normalizedBooks.Length == 0)
         throw new System.ArgumentException ("At least one book is required.", nameof (books));

      // The four fixed sections carry their own schema versions. Optional sections are appended in
      // OptionalFileSectionKinds order, not in the caller's includedSections order.
      var sections = new System.Collections.Generic.List<ViewerArtifactSection>
      {
         new ViewerArtifactSection ("scene-details.json", 1),
         new ViewerArtifactSection ("workspace.json", 2),
         new ViewerArtifactSection ("documents.json", 1),
         new ViewerArtifactSection ("assets.json", 1)
      };
      foreach (var kind in ViewerArtifactContract.OptionalFileSectionKinds)
         if (System.Linq.Enumerable.Contains (includedSections, kind))
         {
            var (entryName, schemaVersion) = ViewerArtifactContract.OptionalSectionFile (kind);
            sections.Add (new ViewerArtifactSection (entryName, schemaVersion));
         }

      // The manifest starts with Guid.Empty as its id, and each book descriptor's HasReviewSpec is
      // recomputed from whether ReviewSpec is non-null, replacing any incoming value.
      var manifest = new ViewerArtifactManifest (3,
         System.Guid.Empty, projectDisplayName, sections.ToArray(),
         System.Linq.Enumerable.ToArray (includedSections), System.Linq.Enumerable.ToArray (
            System.Linq.Enumerable.Select (normalizedBooks, (ViewerArtifactBookPackage book) => book.Book with
            {
               HasReviewSpec = book.ReviewSpec is not null
            })));
      // OrderBy is stable, so payloads with equal AssetId keep their input order.
      var orderedAssets = System.Linq.Enumerable.ToArray (
         System.Linq.Enumerable.OrderBy (assetPayloads, (ViewerArtifactAssetPayload payload) => payload.AssetId));
      // The draft exists only to produce entries for the id; its manifest still holds Guid.Empty.
      // The final package reuses the same book and payload arrays with the computed id.
      var draft = new ViewerArtifactPackage (manifest, normalizedBooks, assetInventory, orderedAssets);
      var artifactId = ViewerArtifactIdentity.ComputeArtifactId (draft.BuildEntries());
      return new ViewerArtifactPackage (manifest with {ArtifactId = artifactId}, normalizedBooks, assetInventory,
         orderedAssets);
   }

   /// <summary>
   /// Documents and Scenes are copied in their existing order. Scene details sort by SceneId,
   /// metrics by SceneId then MetricKeyId, beat tags by DocumentId, Order, TagId, and relations by
   /// DocumentId, Order, ShiftId. Document ids compare ordinally, so the result does not depend on
   /// culture.
   /// </summary>
   private static ViewerArtifactBookPackage NormalizeBook (ViewerArtifactBookPackage book)
   {
      System.ArgumentNullException.ThrowIfNull (book);
      return book with
      {
         SceneDetails = System.Array.AsReadOnly (System.Linq.Enumerable.ToArray (
            System.Linq.Enumerable.OrderBy (book.SceneDetails, (ViewerSceneDetail scene) => scene.SceneId))),
         SceneReadSnapshot = book.SceneReadSnapshot with
         {
            Documents = System.Linq.Enumerable.ToArray (book.SceneReadSnapshot.Documents),
            Scenes = System.Linq.Enumerable.ToArray (book.SceneReadSnapshot.Scenes),
            Metrics = System.Linq.Enumerable.ToArray (
               System.Linq.Enumerable.ThenBy (
                  System.Linq.Enumerable.OrderBy (book.SceneReadSnapshot.Metrics, (ViewerSceneMetric metric) => metric.SceneId),
                  (ViewerSceneMetric metric) => metric.MetricKeyId)),
            BeatTags = System.Linq.Enumerable.ToArray (System.Linq.Enumerable.ThenBy (
               System.Linq.Enumerable.ThenBy (
                  System.Linq.Enumerable.OrderBy (book.SceneReadSnapshot.BeatTags, tag => tag.DocumentId,
                     System.StringComparer.Ordinal), tag => tag.Order), tag => tag.TagId)),
            BeatRelations = System.Linq.Enumerable.ToArray (System.Linq.Enumerable.ThenBy (
               System.Linq.Enumerable.ThenBy (
                  System.Linq.Enumerable.OrderBy (book.SceneReadSnapshot.BeatRelations, relation => relation.DocumentId,
                     System.StringComparer.Ordinal), relation => relation.Order), relation => relation.ShiftId))
         }
      };
   }
}
