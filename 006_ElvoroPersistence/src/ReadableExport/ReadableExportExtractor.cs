/*
 * Builds a human-readable Markdown export of one committed SQLite project store, plus a website
 * presentation model. Extract loads the project and stops unless the save generations agree and a
 * strict re-read of the database matches the collected records. It then sorts all records once and
 * passes that array to each renderer. Scene documents, a per-kind record inventory and asset files
 * all append entries to one shared list, and some of them also add sections to a shared dictionary
 * of consolidated documents that is written last. A small JSON-to-Markdown layer escapes text,
 * turns GUIDs into compact bracketed references and links images into Assets/Files through
 * relative paths.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Reading;
using Elvoro.AppDomain.Library.Tags;
using TagManager = Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Settings;
using Elvoro.Core.Ids;
using Elvoro.Persistence;
using Elvoro.Persistence.Assets;
using Elvoro.Persistence.Dtos;
using Elvoro.Persistence.Dtos.Library;
using Elvoro.Persistence.Dtos.Manifests;
using Elvoro.Persistence.Dtos.Scenes;
using Elvoro.Persistence.Dtos.Shared.Kinds;
using Elvoro.Persistence.Dtos.Shared.Refs;
using Elvoro.Persistence.Dtos.Text;
using Elvoro.Persistence.Dtos.Workspace;
using Elvoro.Persistence.Sqlite;
using Elvoro.VisualCore.Text;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.Core.Text;

namespace Elvoro.Persistence.ReadableExport
{
    public static class ReadableExportExtractor
    {
        /// <summary>
        /// UTF-8 without a byte order mark that throws on invalid input instead of substituting, so
        /// exported text and hashed record keys never silently change characters.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new(false, true);
        /// <summary>
        /// Output is deterministic for a given committed generation: records, groups, scenes and
        /// assets are all sorted before rendering, and fallback identities are hashed rather than
        /// random. Only exportCreatedUtc varies between runs over the same store.
        /// </summary>
        public static ReadableExportPackage Extract(
            string databasePath,
            string projectRoot,
            IMutationEvents detachedMutationEvents,
            DateTimeOffset exportCreatedUtc,
            CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
            ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
            ArgumentNullException.ThrowIfNull(detachedMutationEvents);

            // The loader and the collector must see the same project root; the collector's
            // snapshot is what the strict re-read below is compared against.
            SqliteProjectLoadResult loaded = SqliteProjectLoader.Load(databasePath, projectRoot,
                detachedMutationEvents, cancellationToken);
            ProjectRecordCollector collector = new(projectRoot);
            ProjectRecordSnapshot snapshot = collector.Collect(loaded.Project,
                loaded.Metadata.Identity.StoreInstanceId, loaded.AssetFiles);
            // The store metadata and the asset file list each carry a save generation, and they
            // must be equal. Otherwise the export would mix files from one save with records from
            // another.
            if (loaded.Metadata.SaveGeneration != loaded.AssetFiles.SaveGeneration)
            {
                throw new Persistence.SaveFeatures.PersistenceException(
                    "Readable export requires one strictly loaded, generation-consistent committed snapshot.",
                    "extract readable export");
            }

            // The database is read a second time by a strict reader, independent of the object
            // model. Its records must be equivalent to the snapshot collected from the loaded
            // project.
            StrictProjectStoreReadResult committedSnapshot = StrictProjectRecordReader.Read(databasePath);
            if (!ProjectRecordEquivalence.Compare(committedSnapshot.Catalog.Records, snapshot.Records, new HashSet<Guid>()))
            {
                // The mismatch message is built from how many images in the loaded project's image
                // graph report IsAvailable as false.
                IReadOnlyList<ImageAsset> allImages = ImageAssetGraphCollector.CollectAll(loaded.Project);
                throw new Persistence.SaveFeatures.PersistenceException(
                    ProjectRecordEquivalence.DescribeMismatch(
                        allImages.Count(static asset => !asset.IsAvailable),
                        "Readable export"),
                    "extract readable export");
            }

            // One global order, area first and then ordinal record key, is what every renderer
            // below iterates. That keeps file lists and section order stable from run to run.
            ProjectRecord[] orderedRecords = [.. snapshot.Records
                .OrderBy(static record => record.Area)
                .ThenBy(static record => record.RecordKey, StringComparer.Ordinal)];
            List<ReadableExportEntry> entries = [];
            List<ReadableExportAssetDescriptor> assetDescriptors = [];
            // The catalog maps asset ids to export file names. Scene, tag and record renderers use
            // it to build image links, so it must exist before any of them runs.
            IReadOnlyDictionary<Guid, ReadableAsset> assets = BuildAssetCatalog(
                orderedRecords, loaded.AssetFiles.References);
            // These ids let RenderRecordInventory drop workspace-scoped records that the active
            // workspace cannot reach.
            IReadOnlySet<Guid> activeWorkspaceIds = ReadActiveWorkspaceEntityIds(orderedRecords);
            BaseTag[] tags = [.. loaded.Project.LibraryManager.Registry.Tags.Items];
            // Read facts are projected once for every registry tag and shared by the Markdown tag
            // sheets and the website model. A tag missing from this map is rendered as a generic
            // record.
            IReadOnlyDictionary<TagId, TagReadFacts> tagReadFacts = new TagReadFactsProjector(
                loaded.Project.LibraryManager, null, loaded.Project.Map).Project(tags);
            // Lookups from raw GUIDs to tags and to outcome names resolve consequence subjects and
            // outcomes. An id missing from either map is dropped or shown as a placeholder, never
            // an error.
            Dictionary<Guid, BaseTag> tagById = tags.ToDictionary(
                static tag => tag.Id.Value);
            Dictionary<Guid, string> outcomeNameById = loaded.Project.LibraryManager.OutcomeRegistry.Keys.Items
                .ToDictionary(static outcome => outcome.Id.Value, static outcome => outcome.Name);
            // Consolidated documents are keyed by archive path. The inventory only adds to keys
            // already present, through TryGetValue, so a descriptor naming any other document gets
            // no consolidated section. Every key here still becomes a file, with a placeholder
            // when it has no sections.
            Dictionary<string, List<string>> consolidated = new(StringComparer.Ordinal)
            {
                ["README.md"] = [],
                ["Manuscript.md"] = [],
                ["Plans.md"] = [],
                ["Tags.md"] = [],
                ["BackgroundNotes.md"] = [],
                ["Workspace.md"] = [],
                ["Corkboard.md"] = [],
                ["Maps.md"] = [],
                ["Feedback.md"] = [],
                ["Recycled/Plans.md"] = [],
                ["Recycled/Tags.md"] = [],
                ["Recycled/BackgroundNotes.md"] = [],
                ["Recycled/Workspace.md"] = [],
                ["Recycled/Corkboard.md"] = [],
                ["Recycled/Maps.md"] = [],
                ["Recycled/Feedback.md"] = [],
            };

            // Scene documents fill Manuscript.md and Plans.md. The inventory call below skips
            // scene data so those sections are not written twice.
            RenderSceneDocuments(orderedRecords, tagById, outcomeNameById, entries, consolidated, cancellationToken);
            RenderRecordInventory(orderedRecords, activeWorkspaceIds, assets, tagReadFacts, tagById, outcomeNameById,
                entries, consolidated, cancellationToken);
            // Assets are verified against disk and described here. Their bytes are not copied into
            // entries; the descriptors give each file's source path instead.
            RenderAssets(projectRoot, orderedRecords, loaded.AssetFiles.References, entries, assetDescriptors, cancellationToken);
            // README is built after the inventory because inventory records routed to README.md
            // add sections to it. The loop below skips that key so the file is written once, with
            // the metadata header.
            entries.Add(TextEntry("README.md", RenderReadme(loaded.Metadata,
                loaded.AssetFiles.Count, consolidated["README.md"])));
            foreach (KeyValuePair<string, List<string>> document in consolidated.Where(
                static document => document.Key != "README.md"))
            {
                entries.Add(TextEntry(document.Key, RenderConsolidated(document.Key, document.Value)));
            }

            // The archive root folder name embeds the project id as 32 hex digits without dashes
            // and goes through the same segment sanitizer as every other path piece.
            string archiveRoot = ReadableExportNaming.SanitizeSegment(
                $"Elvoro Project [{loaded.Metadata.Identity.ProjectId.Value:N}]", 96);
            ReadableWebsitePresentation websitePresentation = BuildWebsitePresentation(projectRoot, orderedRecords,
                loaded.Project.LibraryManager, tagReadFacts, tagById, assets);
            // The content root hash goes into the package as lowercase hex.
            return new ReadableExportPackage(
                archiveRoot,
                loaded.Metadata.Identity,
                loaded.Metadata.SaveGeneration,
                Convert.ToHexString(loaded.Metadata.ContentRootHash.AsSpan()).ToLowerInvariant(),
                exportCreatedUtc,
                entries,
                websitePresentation,
                assetDescriptors);
        }

        /// <summary>
        /// Builds the website model directly from live library objects and live scene records,
        /// separately from the Markdown entries. Its image paths use the same asset catalog names,
        /// so both views point at the same exported files.
        /// </summary>
        private static ReadableWebsitePresentation BuildWebsitePresentation(
            string projectRoot,
            IReadOnlyList<ProjectRecord> records,
            LibraryManager library,
            IReadOnlyDictionary<TagId, TagReadFacts> tagReadFacts,
            IReadOnlyDictionary<Guid, BaseTag> tagById,
            IReadOnlyDictionary<Guid, ReadableAsset> assets)
        {
            // The project name is the last folder of the root path after trailing separators are
            // trimmed, for example "/work/My Story/" gives "My Story". A blank result falls back
            // to "Story".
            string projectName = Path.GetFileName(Path.TrimEndingDirectorySeparator(projectRoot));
            if (string.IsNullOrWhiteSpace(projectName)) projectName = "Story";
            Dictionary<Guid, string> outcomeNameById = library.OutcomeRegistry.Keys.Items
                .ToDictionary(static outcome => outcome.Id.Value, static outcome => outcome.Name);
            // Only live scene data is used here. Recycled scenes never reach the website.
            Dictionary<Guid, SceneDataDto> sceneData = records
                .Where(static record => record.Area == ProjectRecordArea.Live && record.Kind == "entity.scene-data")
                .Select(Deserialize<SceneDataDto>).ToDictionary(static scene => scene.Id);
            // Scenes follow the story folder order, and ids without live scene data are dropped.
            // Blank titles become "Untitled". Subjects keep only tag ids found in tagById, and the
            // outcome is null when its id is unknown.
            ReadableWebsiteScene[] websiteScenes = [.. ReadStorySceneOrder(records)
                .Where(sceneData.ContainsKey)
                .Select(id => sceneData[id])
                .Select(scene => new ReadableWebsiteScene(
                    string.IsNullOrWhiteSpace(scene.Title) ? "Untitled" : scene.Title,
                    ToFormattedMarkdown(scene.Draft?.Text ?? string.Empty, scene.Draft?.Formats ?? []),
                    [.. scene.Consequences.Select(consequence => new ReadableWebsiteConsequence(
                        outcomeNameById.GetValueOrDefault(consequence.OutcomeId),
                        [.. consequence.SubjectTagIds.Select(id => tagById.GetValueOrDefault(id)?.Name)
                            .Where(static name => name is not null).Select(static name => name!)],
                        consequence.Scale, consequence.Text ?? string.Empty))]))];

            // Walks a tag folder tree depth first in item order. Only subfolders and tags that
            // have read facts are handled; any other item falls through the switch and is skipped.
            void CollectTags(TagManager.TagFolder folder, ICollection<ReadableWebsiteTag> destination)
            {
                foreach (var explorer in folder.Items.Items)
                {
                    switch (explorer)
                    {
                        case TagManager.TagFolder child:
                            CollectTags(child, destination);
                            break;
                        case BaseTag tag when tagReadFacts.TryGetValue(tag.Id, out var facts):
                            // Only Body blocks get Markdown built from their format runs.
                            // Headings, dividers and other kinds carry an empty Markdown string
                            // and rely on Text. Images missing from the asset catalog come back
                            // null and are removed by OfType.
                            ReadableWebsiteArticleBlock[] blocks = [.. facts.ArticleBlocks.Select(block => new ReadableWebsiteArticleBlock(
                                block.Kind, block.Text, block.Depth,
                                block.Kind == TagReadArticleBlockKind.Body
                                    ? FormatMarkdownSerializer.ToMarkdown(block.Text, block.Runs) : string.Empty,
                                [.. block.Images.Select(image => CreateWebsiteImage(image, image.DisplayLabel!))
                                    .OfType<ReadableWebsiteImage>()]))];
                            // Relationship groups with no entries are left out so the site shows
                            // no empty headings.
                            ReadableWebsiteTagLinkGroup[] relationships = [.. facts.RelationshipGroups
                                .Where(static group => group.Entries.Count > 0)
                                .Select(static group => new ReadableWebsiteTagLinkGroup(
                                    group.Label,
                                    [.. group.Entries.Select(static link => new ReadableWebsiteTagLink(
                                        link.Name, link.TypeName, link.ColorHex))]))];
                            // A tag's own icon wins over its type's icon. Profile alt text falls
                            // back to the tag name and icon alt text to the type name.
                            ImageAsset? iconAsset = tag.Icon ?? tag.Type.IconAsset;
                            destination.Add(new ReadableWebsiteTag(facts.TagName, facts.TypeName,
                                facts.ColorHex, tag.Type.IconGlyph, tag.Type.IconWeight,
                                facts.PovSceneCount > 0, CreateWebsiteImage(tag.Profile, facts.TagName),
                                CreateWebsiteImage(iconAsset, facts.TypeName), blocks, relationships,
                                [.. tag.Images.Items
                                    .Select(image => CreateWebsiteImage(image, image.DisplayLabel!))
                                    .OfType<ReadableWebsiteImage>()]));
                            break;
                    }
                }
            }

            // Returns null when there is no image or its id is not in the asset catalog. The path
            // is relative to the archive root and is not URL-escaped, unlike RelativeAssetTarget.
            // The image's own alt text wins over the caller's fallback.
            ReadableWebsiteImage? CreateWebsiteImage(ImageAsset? image, string alternateText)
            {
                if (image is null || !assets.TryGetValue(image.Id.Value, out ReadableAsset? asset))
                    return null;
                return new ReadableWebsiteImage(
                    "Assets/Files/" + asset.FileName,
                    string.IsNullOrWhiteSpace(image.AltText) ? alternateText : image.AltText);
            }

            // Top-level folders are walked in registry order, so website tag order follows the
            // folder tree.
            List<ReadableWebsiteTag> websiteTags = [];
            foreach (TagManager.TagFolder folder in library.Tags.Items)
            {
                CollectTags(folder, websiteTags);
            }

            // Walks the background note tree depth first and records each note with the folder
            // path above it.
            void CollectNotes(BackgroundNoteFolder folder, IReadOnlyList<string> parentNames,
                ICollection<ReadableWebsiteNote> destination)
            {
                // Folders with blank names add nothing to the path. So the root, called with an
                // empty list, gives a note inside "Places" then "Cities" the location "Places /
                // Cities".
                IReadOnlyList<string> names =
                    string.IsNullOrWhiteSpace(folder.Name) ? parentNames : [.. parentNames, folder.Name];
                foreach (var explorer in folder.Items.Items)
                {
                    switch (explorer)
                    {
                        case BackgroundNoteFolder child:
                            CollectNotes(child, names, destination);
                            break;
                        case BackgroundNote note:
                            // Stored format spans are converted to runs first, because the
                            // Markdown serializer works on runs.
                            IReadOnlyList<FormatRun> runs = FormatSpanConverter.ToRuns(note.Draft.Formats.Items);
                            destination.Add(new ReadableWebsiteNote(
                                string.IsNullOrWhiteSpace(note.Title) ? "Untitled note" : note.Title,
                                string.Join(" / ", names), FormatMarkdownSerializer.ToMarkdown(note.Draft.Text, runs),
                                [.. note.Images.Items
                                    .Select(image => CreateWebsiteImage(image, image.DisplayLabel!))
                                    .OfType<ReadableWebsiteImage>()]));
                            break;
                    }
                }
            }

            List<ReadableWebsiteNote> websiteNotes = [];
            CollectNotes(library.BackgroundNoteRoot, [], websiteNotes);
            return new ReadableWebsitePresentation(projectName, websiteScenes,
                websiteTags, websiteNotes);
        }

        /// <summary>
        /// Writes one folder per chosen scene data record, holding Manuscript, Plan, Details and
        /// numbered snapshots, and feeds the consolidated Manuscript.md and Plans.md. Which scenes
        /// appear, and in which top folder, depends on the story folder order plus the scenes
        /// reached through the live workspace lanes.
        /// </summary>
        private static void RenderSceneDocuments(
            IReadOnlyList<ProjectRecord> records,
            IReadOnlyDictionary<Guid, BaseTag> tagById,
            IReadOnlyDictionary<Guid, string> outcomeNameById,
            ICollection<ReadableExportEntry> entries,
            IDictionary<string, List<string>> consolidated,
            CancellationToken cancellationToken)
        {
            // These lookups take records from every area, live and recycled, and all of them are
            // keyed by entity id.
            Dictionary<Guid, SceneDto> storyScenes = records
                .Where(static record => record.Kind == "entity.scene")
                .Select(record => Deserialize<SceneDto>(record))
                .ToDictionary(static scene => scene.Id);
            Dictionary<Guid, WorkspaceSceneDto> workspaceSceneById = records
                .Where(static record => record.Kind == "entity.workspace-scene")
                .Select(record => Deserialize<WorkspaceSceneDto>(record))
                .ToDictionary(static scene => scene.Id);
            Dictionary<Guid, PotentialSceneDto> potentialSceneById = records
                .Where(static record => record.Kind == "entity.potential-scene")
                .Select(record => Deserialize<PotentialSceneDto>(record))
                .ToDictionary(static scene => scene.Id);
            Dictionary<Guid, SceneDataDto> sceneDataById = records
                .Where(static record => record.Kind == "entity.scene-data")
                .Select(record => Deserialize<SceneDataDto>(record))
                .ToDictionary(static scene => scene.Id);
            Dictionary<Guid, LaneDto> laneById = records
                .Where(static record => record.Kind == "entity.lane")
                .Select(record => Deserialize<LaneDto>(record))
                .ToDictionary(static lane => lane.Id);
            Dictionary<Guid, FocusDto> focusById = records
                .Where(static record => record.Kind == "entity.focus")
                .Select(record => Deserialize<FocusDto>(record))
                .ToDictionary(static focus => focus.Id);

            // Both sets hold scene data ids, split by how they were reached: directly as a
            // workspace scene, or as a potential scene of one. The list keeps first-discovery
            // order for ranking.
            HashSet<Guid> activeWorkspaceSceneIds = [];
            HashSet<Guid> activePotentialSceneIds = [];
            List<Guid> activeSceneDataIds = [];
            // Only a live workspace manifest is used. Without one, only story-ordered and recycled
            // scene data is exported here.
            ProjectRecord? workspaceManifestRecord = records.FirstOrDefault(static record =>
                record.Area == ProjectRecordArea.Live && record.Kind == "manifest.workspace");
            if (workspaceManifestRecord is not null)
            {
                WorkspaceManagerDto workspaceManager = Deserialize<WorkspaceManagerDto>(
                    workspaceManifestRecord);
                // Foreground lanes come before background lanes. Focuses are ordered by Start then
                // Id, and workspace scenes the same way, so discovery order is stable. Ids whose
                // records are missing are skipped.
                foreach (Guid laneId in workspaceManager.LaneIds.Concat(workspaceManager.BackgroundLaneIds))
                {
                    if (!laneById.TryGetValue(laneId, out LaneDto? lane)) continue;
                    foreach (FocusDto focus in lane.FocusIds
                        .Where(focusById.ContainsKey)
                        .Select(id => focusById[id])
                        .OrderBy(static focus => focus.Start)
                        .ThenBy(static focus => focus.Id))
                    {
                        foreach (WorkspaceSceneDto workspaceScene in focus.WorkspaceSceneIds
                            .Where(workspaceSceneById.ContainsKey)
                            .Select(id => workspaceSceneById[id])
                            .OrderBy(static scene => scene.Start)
                            .ThenBy(static scene => scene.Id))
                        {
                            // Each workspace scene leads to a scene envelope and then to its scene
                            // data. The potential scenes listed on that scene data add their own
                            // scene data ids, one level deep only.
                            if (!storyScenes.TryGetValue(workspaceScene.SceneId, out SceneDto? sceneEnvelope))
                                continue;
                            activeWorkspaceSceneIds.Add(sceneEnvelope.SceneDataId);
                            AddOnce(activeSceneDataIds, sceneEnvelope.SceneDataId);
                            if (!sceneDataById.TryGetValue(sceneEnvelope.SceneDataId, out SceneDataDto? scene))
                                continue;
                            foreach (Guid potentialId in scene.PotentialSceneIds)
                            {
                                if (!potentialSceneById.TryGetValue(potentialId,
                                    out PotentialSceneDto? potential)) continue;
                                activePotentialSceneIds.Add(potential.SceneDataId);
                                AddOnce(activeSceneDataIds, potential.SceneDataId);
                            }
                        }
                    }
                }
            }

            // Story order comes from the library's story-position folder tree, the same order the
            // website uses.
            IReadOnlyList<Guid> storyOrdered = ReadStorySceneOrder(records);
            // Story order comes first, then workspace-reached ids not already listed. For example,
            // story [A, B] and active [B, C] give [A, B, C] with ranks 0, 1 and 2.
            Guid[] orderedSceneDataIds = [.. storyOrdered.Concat(activeSceneDataIds).Distinct()];
            Dictionary<Guid, int> rankByDataId = orderedSceneDataIds
                .Select(static (id, rank) => (id, rank))
                .ToDictionary(static item => item.id, static item => item.rank);
            // A live scene data record qualifies for export if it is in story order or was reached
            // from the workspace by either route.
            HashSet<Guid> activeStoryIds = [.. storyOrdered.Concat(activeWorkspaceSceneIds)
                .Concat(activePotentialSceneIds)];

            // Recycled scene data is always included, and live scene data only if it qualifies.
            // Records sort by area, then rank, where an unranked id gets int.MaxValue and sorts
            // last, then record key. EntityId must hold a parsable GUID, since Guid.Parse throws
            // otherwise.
            ProjectRecord[] sceneDataRecords = [.. records
                .Where(record => record.Kind == "entity.scene-data" && (record.Area == ProjectRecordArea.Recycle
                    || activeStoryIds.Contains(Guid.Parse(record.EntityId!))))
                .OrderBy(static record => record.Area)
                .ThenBy(record => rankByDataId.GetValueOrDefault(Guid.Parse(record.EntityId!), int.MaxValue))
                .ThenBy(static record => record.RecordKey, StringComparer.Ordinal)];
            Dictionary<ProjectRecord, SceneDataDto> sceneDtos = sceneDataRecords
                .ToDictionary(static record => record, Deserialize<SceneDataDto>);
            // Folder names are made unique across all exported scenes at once. The loop reads the
            // result by position, so it is used as one segment per record in the same order.
            ImmutableArray<string> sceneFolders = ReadableExportNaming.CreateUniqueSegments(
                sceneDataRecords.Select(record =>
                {
                    SceneDataDto scene = sceneDtos[record];
                    return new ReadableExportNaming.NamedIdentity(
                        string.IsNullOrWhiteSpace(scene.Title) ? "Untitled Scene" : scene.Title,
                        "scene", scene.Id);
                }), 96);

            for (int ordinal = 0; ordinal < sceneDataRecords.Length; ordinal++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ProjectRecord record = sceneDataRecords[ordinal];
                SceneDataDto scene = sceneDtos[record];
                // Recycled records go to Recycled Scenes. A live scene reached only as a potential
                // scene goes to Potential Scenes, even if the story folders list it. If it was
                // also reached directly as a workspace scene, or by neither route, it goes to
                // Scenes.
                string area = record.Area == ProjectRecordArea.Recycle
                    ? "Recycled Scenes"
                    : activePotentialSceneIds.Contains(scene.Id) && !activeWorkspaceSceneIds.Contains(scene.Id)
                        ? "Potential Scenes"
                        : "Scenes";
                string scenePath = $"{area}/{sceneFolders[ordinal]}";
                // A scene with no draft renders from an empty draft object, so the manuscript
                // falls back to the placeholder text.
                SceneDraftDto plainDraft = scene.Draft ?? new();
                string formattedManuscript = ToFormattedMarkdown(plainDraft.Text, plainDraft.Formats);
                entries.Add(TextEntry(scenePath + "/Manuscript.md",
                    Nonempty(formattedManuscript, "_No manuscript text._")));
                entries.Add(TextEntry(scenePath + "/Plan.md",
                    RenderScenePlan(scene, tagById, outcomeNameById)));
                entries.Add(TextEntry(scenePath + "/Details.md",
                    RenderSceneDetails(scene, plainDraft, tagById, outcomeNameById)));
                // Each snapshot gets its own file under Snapshots, in stored list order.
                for (int snapshotIndex = 0; snapshotIndex < plainDraft.Snapshots.Count; snapshotIndex++)
                {
                    DraftSnapshotDto snapshot = plainDraft.Snapshots[snapshotIndex];
                    // The index is padded to three digits so files sort in list order. Index 0
                    // with name "Draft" gives "001 - Draft [snapshot-<32 hex>]" before sanitizing.
                    string snapshotName = ReadableExportNaming.SanitizeSegment(
                        $"{snapshotIndex + 1:D3} - {snapshot.Name} [snapshot-{snapshot.Id:N}]", 96);
                    entries.Add(TextEntry($"{scenePath}/Snapshots/{snapshotName}.md", RenderSnapshot(snapshot)));
                }
                // Only main Scenes enter the consolidated manuscript. Plans.md also takes
                // Potential Scenes, and recycled scenes appear only in their own folders.
                if (area == "Scenes")
                {
                    consolidated["Manuscript.md"].Add($"## {EscapeMarkdown(scene.Title)}\n\n"
                        + Nonempty(formattedManuscript, "_No manuscript text._"));
                }
                if (area == "Scenes" || area == "Potential Scenes")
                {
                    consolidated["Plans.md"].Add(RenderScenePlan(scene, tagById, outcomeNameById));
                }
            }
        }

        /// <summary>
        /// Lists scene data ids depth first in the order they appear under the live library
        /// manifest's story-position root folder. Returns an empty list when there is no live
        /// manifest.library record.
        /// </summary>
        private static IReadOnlyList<Guid> ReadStorySceneOrder(IReadOnlyList<ProjectRecord> records)
        {
            ProjectRecord? libraryRecord = records.FirstOrDefault(static record =>
                record.Area == ProjectRecordArea.Live && record.Kind == "manifest.library");
            if (libraryRecord is null) return [];

            LibraryManagerDto library = Deserialize<LibraryManagerDto>(libraryRecord);
            Dictionary<Guid, SceneFolderDto> folders = records
                .Where(static record => record.Area == ProjectRecordArea.Live
                    && record.Kind == "entity.scene-folder")
                .Select(Deserialize<SceneFolderDto>)
                .ToDictionary(static folder => folder.Id);
            List<Guid> result = [];
            HashSet<Guid> visitedFolders = [];

            void Visit(Guid folderId)
            {
                // visitedFolders ends cycles and repeated folders. An id with no live folder
                // record contributes nothing.
                if (!visitedFolders.Add(folderId)
                    || !folders.TryGetValue(folderId, out SceneFolderDto? folder))
                    return;
                foreach (SceneExploreRefDto item in folder.Items)
                {
                    // Any item kind other than SceneData is treated as a subfolder id and visited
                    // recursively.
                    if (item.Kind == SceneExploreKind.SceneData)
                    {
                        AddOnce(result, item.Id);
                    }
                    else
                    {
                        Visit(item.Id);
                    }
                }
            }

            // Only the story-position root is walked. Scene data held in other roots is not part
            // of story order.
            Visit(library.StoryPositionRootFolderId);
            return result;
        }

        /// <summary>
        /// Adds a value only if it is absent, keeping first-seen order. Contains is linear on a
        /// list, so each call scans the collection.
        /// </summary>
        private static void AddOnce(ICollection<Guid> values, Guid value)
        {
            if (!values.Contains(value)) values.Add(value);
        }

        /// <summary>
        /// Writes per-item Markdown files for tag-related kinds and routes every other non-scene
        /// record into its consolidated document, grouping records by area and kind so each group
        /// gets its own set of unique names.
        /// </summary>
        private static void RenderRecordInventory(
            IReadOnlyList<ProjectRecord> records,
            IReadOnlySet<Guid> activeWorkspaceIds,
            IReadOnlyDictionary<Guid, ReadableAsset> assets,
            IReadOnlyDictionary<TagId, TagReadFacts> tagReadFacts,
            IReadOnlyDictionary<Guid, BaseTag> tagById,
            IReadOnlyDictionary<Guid, string> outcomeNameById,
            ICollection<ReadableExportEntry> entries,
            IDictionary<string, List<string>> consolidated,
            CancellationToken cancellationToken)
        {
            // Asset file records are left out because RenderAssets covers them. A workspace-scoped
            // record survives only if it has no entity id or its id is in the active set, so
            // unreachable lanes, focuses and scenes are dropped.
            var groups = records
                .Where(record => record.Kind != "asset.file"
                    && (!IsWorkspaceScoped(record.Kind)
                        || record.EntityId is null
                        || activeWorkspaceIds.Contains(Guid.Parse(record.EntityId))))
                .GroupBy(static record => (record.Area, record.Kind))
                .OrderBy(static group => group.Key.Area)
                .ThenBy(static group => group.Key.Kind, StringComparer.Ordinal);

            foreach (var group in groups)
            {
                // The kind's descriptor supplies the fallback display label and the consolidated
                // document name.
                ReadableExportRecordDescriptor descriptor = ReadableExportInventory.For(group.Key.Kind);
                ProjectRecord[] groupRecords = [.. group
                    .OrderBy(static record => record.RecordKey, StringComparer.Ordinal)];
                ImmutableArray<string> names = ReadableExportNaming.CreateUniqueSegments(
                    groupRecords.Select(record =>
                    {
                        // Records without an entity id get a deterministic GUID hashed from their
                        // record key, so their unique-name suffix is the same in every export.
                        Guid recordIdentity = record.EntityId is null
                            ? StableGuid(record.RecordKey)
                            : Guid.Parse(record.EntityId);
                        return new ReadableExportNaming.NamedIdentity(
                            ReadDisplayName(record, descriptor.DisplayLabel),
                            KindSuffix(record.Kind),
                            recordIdentity);
                    }), 96);
                for (int ordinal = 0; ordinal < groupRecords.Length; ordinal++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ProjectRecord record = groupRecords[ordinal];
                    string name = names[ordinal];
                    // Only tag, trait and type kinds get their own files. Every other kind appears
                    // only in consolidated documents.
                    string? perItemPath = PerItemSemanticPath(record, name);
                    if (perItemPath is not null)
                    {
                        entries.Add(TextEntry(perItemPath, RenderReadableRecord(
                            record, descriptor, perItemPath, assets, tagReadFacts, tagById, outcomeNameById)));
                    }
                    // Live records use the descriptor's document. Recycled ones use the same name
                    // under Recycled/, so "Tags.md" becomes "Recycled/Tags.md". An empty name
                    // stays empty and matches no key.
                    string consolidatedDocument = record.Area == ProjectRecordArea.Live
                        ? descriptor.ConsolidatedDocument
                        : string.IsNullOrEmpty(descriptor.ConsolidatedDocument) ? string.Empty
                            : $"Recycled/{descriptor.ConsolidatedDocument}";
                    // Scene data is skipped because RenderSceneDocuments already wrote its
                    // Plans.md sections. The consolidated path is passed as the document path so
                    // image links are made relative to that file's depth.
                    if (record.Kind != "entity.scene-data" && consolidated.TryGetValue(consolidatedDocument, out List<string>? sections))
                    {
                        sections.Add(RenderReadableRecord(
                            record, descriptor, consolidatedDocument, assets, tagReadFacts, tagById, outcomeNameById));
                    }
                }
            }
        }

        /// <summary>
        /// Ten record kinds whose visibility depends on the active workspace. Kinds not listed are
        /// exported whatever their reachability.
        /// </summary>
        private static bool IsWorkspaceScoped(string kind) => kind is
            "entity.lane" or "entity.timestamp" or "entity.beat-data" or "entity.focus"
            or "entity.scene" or "entity.focus-connect" or "entity.workspace-scene"
            or "entity.potential-scene" or "entity.timeline-entry" or "entity.scene-folder";

        /// <summary>
        /// Collects every id reachable from the workspace manifest in one mixed-kind set. That
        /// covers lanes and timestamps, lane focuses with their scenes and connects, the active
        /// workspace's timeline entries and position folders, and then the scene envelopes, scene
        /// data, beats and potential scenes behind them.
        /// </summary>
        private static IReadOnlySet<Guid> ReadActiveWorkspaceEntityIds(
            IReadOnlyList<ProjectRecord> records)
        {
            HashSet<Guid> result = [];
            // The set requires a manifest.workspace record in any area, because First throws
            // InvalidOperationException when none exists.
            ProjectRecord manifestRecord = records.First(static record =>
                record.Kind == "manifest.workspace");
            var manifest = Deserialize<WorkspaceManagerDto>(manifestRecord);
            foreach (Guid id in manifest.LaneIds.Concat(manifest.BackgroundLaneIds)
                .Concat(manifest.TimestampIds).Concat(manifest.BackgroundTimestampIds))
            {
                result.Add(id);
            }
            Dictionary<Guid, LaneDto> lanes = records
                .Where(record => record.Kind == "entity.lane")
                .Select(Deserialize<LaneDto>)
                .ToDictionary(item => item.Id);
            Dictionary<Guid, FocusDto> focuses = records
                .Where(record => record.Kind == "entity.focus")
                .Select(Deserialize<FocusDto>)
                .ToDictionary(item => item.Id);
            // Foreground and background lanes are handled the same way. A focus id is added even
            // when its record is missing, but then it adds no children.
            foreach (Guid laneId in manifest.LaneIds.Concat(manifest.BackgroundLaneIds))
            {
                if (!lanes.TryGetValue(laneId, out LaneDto? lane)) continue;
                foreach (Guid focusId in lane.FocusIds)
                {
                    result.Add(focusId);
                    if (focuses.TryGetValue(focusId, out FocusDto? focus))
                    {
                        foreach (Guid itemId in focus.WorkspaceSceneIds
                            .Concat(focus.OutgoingConnectIds).Concat(focus.IncomingConnectIds))
                        {
                            result.Add(itemId);
                        }
                    }
                }
            }
            // Only the workspace whose id equals ActiveWorkspaceId adds timeline entries and
            // position folders. With no match, both are skipped.
            ProjectWorkspaceDto? workspace = manifest.Workspaces.FirstOrDefault(item =>
                item.Id == manifest.ActiveWorkspaceId);
            if (workspace is not null)
            {
                foreach (Guid id in workspace.TimelineEntryIds) result.Add(id);
                // Walks a position folder tree without recursion, using result itself as the
                // visited set. A folder id already in result is not expanded again, and non-folder
                // items are added without being followed.
                void Expand(Guid rootId)
                {
                    Dictionary<Guid, SceneFolderDto> folders = records
                        .Where(record => record.Kind == "entity.scene-folder")
                        .Select(Deserialize<SceneFolderDto>)
                        .ToDictionary(item => item.Id);
                    Stack<Guid> pending = new();
                    pending.Push(rootId);
                    while (pending.TryPop(out Guid folderId))
                    {
                        if (!result.Add(folderId)) continue;
                        if (!folders.TryGetValue(folderId, out SceneFolderDto? folder)) continue;
                        foreach (SceneExploreRefDto item in folder.Items)
                        {
                            if (item.Kind == SceneExploreKind.SceneFolder) pending.Push(item.Id);
                            else result.Add(item.Id);
                        }
                    }
                }
                // Story, off-screen and potential scene position roots are expanded in that order
                // into the same set.
                Expand(workspace.StoryScenePositionRootId);
                Expand(workspace.OffScreenScenePositionRootId);
                Expand(workspace.PotentialScenePositionRootId);
            }
            Dictionary<Guid, WorkspaceSceneDto> workspaceScenes = records
                .Where(record => record.Kind == "entity.workspace-scene")
                .Select(Deserialize<WorkspaceSceneDto>)
                .ToDictionary(item => item.Id);
            Dictionary<Guid, PotentialSceneDto> potentialScenes = records
                .Where(record => record.Kind == "entity.potential-scene")
                .Select(Deserialize<PotentialSceneDto>)
                .ToDictionary(item => item.Id);
            Dictionary<Guid, SceneDto> scenes = records
                .Where(record => record.Kind == "entity.scene")
                .Select(Deserialize<SceneDto>)
                .ToDictionary(item => item.Id);
            Dictionary<Guid, SceneDataDto> sceneData = records
                .Where(record => record.Kind == "entity.scene-data")
                .Select(Deserialize<SceneDataDto>)
                .ToDictionary(item => item.Id);
            // ToArray takes a copy of the matches before result is changed, because adding to a
            // HashSet while enumerating it throws.
            foreach (Guid id in result.Where(workspaceScenes.ContainsKey).ToArray())
            {
                WorkspaceSceneDto item = workspaceScenes[id];
                result.Add(item.SceneId);
            }
            // Scene envelopes found so far, including those just added from workspace scenes,
            // contribute their scene data ids.
            foreach (Guid id in result.Where(scenes.ContainsKey).ToArray())
            {
                result.Add(scenes[id].SceneDataId);
            }
            // Scene data is walked breadth first. Each entry adds its beats and potential scenes,
            // and a potential scene's own scene data is queued, so chains of potential scenes are
            // followed; visitedData stops loops.
            Queue<Guid> pendingData = new(result.Where(sceneData.ContainsKey));
            HashSet<Guid> visitedData = [];
            while (pendingData.TryDequeue(out Guid dataId))
            {
                if (!visitedData.Add(dataId)) continue;
                SceneDataDto data = sceneData[dataId];
                foreach (Guid beatId in data.BeatIds) result.Add(beatId);
                foreach (Guid potentialId in data.PotentialSceneIds)
                {
                    result.Add(potentialId);
                    if (potentialScenes.TryGetValue(potentialId, out PotentialSceneDto? potential))
                    {
                        result.Add(potential.SceneDataId);
                        if (sceneData.ContainsKey(potential.SceneDataId))
                            pendingData.Enqueue(potential.SceneDataId);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Maps tag-related kinds to a per-item file path and returns null for all others. A live
        /// character tag named "Hero" gives "Tags/Characters/Hero.md", and a recycled one gives
        /// "Recycled/Tags/Characters/Hero.md".
        /// </summary>
        private static string? PerItemSemanticPath(ProjectRecord record, string name)
        {
            string? tagType = record.Kind switch
            {
                "entity.character-tag" => "Characters",
                "entity.location-tag" => "Locations",
                "entity.custom-tag" => "Custom",
                "entity.tag-type" => "Types",
                "entity.tag-folder" => "Folders",
                "entity.trait" => "Traits/Values",
                "entity.trait-key" => "Traits/Keys",
                "entity.trait-folder" => "Traits/Folders",
                "entity.trait-key-folder" => "Traits/Key Folders",
                _ => null
            };
            if (tagType is null) return null;

            string liveRoot = record.Area == ProjectRecordArea.Live ? "Tags" : "Recycled/Tags";
            return $"{liveRoot}/{tagType}/{name}.md";
        }

        /// <summary>
        /// FileName is the exported name under Assets/Files. DisplayName is the unsanitized source
        /// name used as alt-text fallback, and AlternateText comes from the image record, if any.
        /// </summary>
        private sealed record ReadableAsset(
            string FileName,
            string DisplayName,
            string? AlternateText);

        /// <summary>
        /// Maps each referenced asset id to its exported file name and labels, so renderers can
        /// link images without touching the disk.
        /// </summary>
        private static IReadOnlyDictionary<Guid, ReadableAsset> BuildAssetCatalog(
            IReadOnlyList<ProjectRecord> records,
            ImmutableArray<AssetFileReference> references)
        {
            Dictionary<Guid, ImageAssetDto> imageRecords = records
                .Where(static record => record.Kind == "entity.image-asset")
                .ToDictionary(
                    static record => Guid.Parse(record.EntityId!),
                    Deserialize<ImageAssetDto>);
            // The name is the sanitized display name, the id as 32 hex digits and the lowercased
            // extension, for example "Map [asset-<32 hex>].png" for "Map.PNG". RenderAssets builds
            // the same name for the files these links point to, so the two must stay identical.
            return references
                .OrderBy(static reference => reference.AssetId.Value)
                .ToDictionary(static reference => reference.AssetId.Value,
                    reference =>
                    {
                        imageRecords.TryGetValue(reference.AssetId.Value, out ImageAssetDto? image);
                        // A missing image record leaves image null, so the name falls back to the
                        // file name without its extension.
                        string extension = Path.GetExtension(reference.RelativePath).ToLowerInvariant();
                        string? source = image?.DisplayName;
                        if (string.IsNullOrWhiteSpace(source))
                            source = Path.GetFileNameWithoutExtension(reference.RelativePath);
                        string displayName = ReadableExportNaming.SanitizeSegment(source, 96);
                        return new ReadableAsset(
                            $"{displayName} [asset-{reference.AssetId.Value:N}]{extension}",
                            source,
                            image?.AltText);
                    });
        }

        /// <summary>
        /// Checks each referenced asset file on disk, then adds a descriptor that maps its source
        /// path to its archive path and writes a Markdown metadata page for it.
        /// </summary>
        private static void RenderAssets(
            string projectRoot,
            IReadOnlyList<ProjectRecord> records,
            ImmutableArray<AssetFileReference> references,
            ICollection<ReadableExportEntry> entries,
            ICollection<ReadableExportAssetDescriptor> assetDescriptors,
            CancellationToken cancellationToken)
        {
            Dictionary<Guid, ImageAssetDto> imageRecords = records
                .Where(static record => record.Kind == "entity.image-asset")
                .ToDictionary(
                    static record => Guid.Parse(record.EntityId!),
                    Deserialize<ImageAssetDto>);
            foreach (AssetFileReference reference in references.OrderBy(static r => r.AssetId.Value))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Stored relative paths use '/', which is replaced with the platform separator
                // before joining with the project root.
                string absolutePath = Path.GetFullPath(Path.Combine(
                    projectRoot, reference.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
                FileInfo assetFile = new(absolutePath);
                // Only existence and byte length are compared here. The recorded content hash is
                // passed on in the descriptor.
                if (!assetFile.Exists || assetFile.Length != reference.ByteLength)
                {
                    throw new IOException("A committed asset changed after strict readable-export admission.");
                }

                imageRecords.TryGetValue(reference.AssetId.Value, out ImageAssetDto? image);
                string extension = Path.GetExtension(reference.RelativePath).ToLowerInvariant();
                string? source = image?.DisplayName;
                if (string.IsNullOrWhiteSpace(source))
                    source = Path.GetFileNameWithoutExtension(absolutePath);
                string displayName = ReadableExportNaming.SanitizeSegment(source, 96);
                // The same name format as BuildAssetCatalog, so Markdown and website links resolve
                // to this file.
                string fileName = $"{displayName} [asset-{reference.AssetId.Value:N}]{extension}";
                assetDescriptors.Add(new ReadableExportAssetDescriptor(
                    "Assets/Files/" + fileName, absolutePath, reference.ByteLength, reference.ContentHash));
                // The metadata page sits in Assets/Metadata and names the file relative to Assets
                // with plain text, not a link.
                entries.Add(TextEntry($"Assets/Metadata/{displayName} [asset-{reference.AssetId.Value:N}].md",
                    $"# {EscapeMarkdown(source)}\n\n" +
                    $"- Alternate text: {Scalar(image?.AltText)}\n" +
                    $"- MIME type: {Scalar(image?.MimeType)}\n" +
                    $"- Original file: `Files/{EscapeMarkdown(fileName)}`\n"));
            }
        }

        /// <summary>
        /// The README holds fixed text, store timestamps in round-trip "O" format, and generation
        /// and asset counts in invariant culture, followed by any sections routed to README.md.
        /// </summary>
        private static string RenderReadme(
            ProjectStoreMetadata metadata,
            int assetCount,
            IReadOnlyList<string> projectSections) =>
            "# Elvoro Readable Project Export\n\n"
            + "This archive is a noncanonical, human-readable view of one strictly validated committed SQLite generation. "
            + "It is not intended for re-import.\n\n"
            + $"- Project created: {metadata.CreatedUtc:O}\n"
            + $"- Last committed: {metadata.SavedUtc:O}\n"
            + "- Committed generation: " + metadata.SaveGeneration.ToString(CultureInfo.InvariantCulture) + "\n"
            + "- Exact original assets: " + assetCount.ToString(CultureInfo.InvariantCulture) + "\n\n"
            + "The remaining Markdown files contain authored project material organized by user-facing feature.\n\n"
            + string.Join("\n\n", projectSections);


        /// <summary>
        /// The title is the file name without its folder or extension, so "Recycled/Plans.md" is
        /// titled "Plans". Sections are separated by horizontal rules, and an empty list gives a
        /// placeholder line.
        /// </summary>
        private static string RenderConsolidated(string fileName, IReadOnlyCollection<string> sections)
        {
            string title = Path.GetFileNameWithoutExtension(fileName);
            return $"# {title}\n\n" + (sections.Count == 0
                ? "_No authored entries in this committed generation._\n"
                : string.Join("\n\n---\n\n", sections) + "\n");
        }

        /// <summary>
        /// Summary and notes are escaped as plain text, not parsed as Markdown. References show as
        /// bracketed kind-and-id tokens, and metrics only as a count.
        /// </summary>
        private static string RenderScenePlan(
            SceneDataDto scene,
            IReadOnlyDictionary<Guid, BaseTag> tagById,
            IReadOnlyDictionary<Guid, string> outcomeNameById) =>
            $"# {EscapeMarkdown(scene.Title)}\n\n"
            + $"## Summary\n\n{AuthoredBlock(scene.Summary, "_No summary._")}\n\n"
            + $"## Notes\n\n{AuthoredBlock(scene.Notes, "_No notes._")}\n\n"
            + $"- Status: {scene.Status}\n"
            + $"- On screen: {scene.OnScreen}\n"
            + $"- POV character: {CompactReference("character", scene.PovCharacterId)}\n"
            + $"- Beat order: {JoinReferences(scene.BeatIds, "beat")}\n"
            + $"- Markers: {JoinReferences(scene.MarkerIds, "marker")}\n"
            + $"- Metrics: {scene.Metrics.Count}\n"
            + RenderConsequenceSection(scene, tagById, outcomeNameById);

        private static string RenderConsequenceSection(
            SceneDataDto scene,
            IReadOnlyDictionary<Guid, BaseTag> tagById,
            IReadOnlyDictionary<Guid, string> outcomeNameById)
        {
            // Scenes without consequences add nothing, so the plan ends at the metrics line.
            if (scene.Consequences.Count == 0) return string.Empty;
            StringBuilder builder = new StringBuilder().AppendLine().AppendLine("## Consequences").AppendLine();
            foreach (ConsequenceDataDto consequence in scene.Consequences)
            {
                // Unknown outcome ids give null, which becomes the "Consequence" heading and
                // "_None_". Unknown subject tag ids are dropped, and the scale line appears only
                // when Scale has a value.
                string? outcome = outcomeNameById.GetValueOrDefault(consequence.OutcomeId);
                string[] subjects = consequence.SubjectTagIds
                    .Select(id => tagById.GetValueOrDefault(id)?.Name)
                    .Where(static name => name is not null)
                    .Select(static name => name!)
                    .ToArray();
                builder.Append("### ").AppendLine(EscapeMarkdown(outcome ?? "Consequence")).AppendLine();
                builder.Append("- Outcome: ").AppendLine(outcome is null ? "_None_" : EscapeMarkdown(outcome));
                builder.Append("- Subjects: ").AppendLine(subjects.Length == 0
                    ? "_None_" : string.Join(", ", subjects.Select(EscapeMarkdown)));
                if (consequence.Scale is double scale)
                    builder.Append("- Scale: ").AppendLine(scale.ToString(CultureInfo.InvariantCulture));
                if (!string.IsNullOrWhiteSpace(consequence.Text))
                {
                    builder.AppendLine().AppendLine(EscapeMarkdown(consequence.Text)).AppendLine();
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Details reuses the full plan and then adds the draft's annotations and comments, turned
        /// into Markdown lists through their canonical JSON form, plus beat check state.
        /// </summary>
        private static string RenderSceneDetails(
            SceneDataDto scene,
            SceneDraftDto draft,
            IReadOnlyDictionary<Guid, BaseTag> tagById,
            IReadOnlyDictionary<Guid, string> outcomeNameById)
        {
            StringBuilder builder = new StringBuilder(RenderScenePlan(scene, tagById, outcomeNameById));
            builder.AppendLine().AppendLine("## Annotations and relationships").AppendLine();
            AppendJson(builder, draft.Annotations);
            builder.AppendLine().AppendLine("## Live comments").AppendLine();
            AppendJson(builder, draft.Comments);
            builder.AppendLine().AppendLine("## Draft state").AppendLine();
            builder.AppendLine($"- Checked beats: {JoinReferences(draft.CheckedBeatIds, "beat")}");
            builder.AppendLine($"- Dismissed beats: {JoinReferences(draft.DismissedBeatIds, "beat")}");
            builder.AppendLine($"- Snapshots: {draft.Snapshots.Count}");
            return builder.ToString();
        }

        /// <summary>
        /// A snapshot page holds its name, creation time, formatted manuscript, and annotations and
        /// comments rendered the same way as the live draft's.
        /// </summary>
        private static string RenderSnapshot(DraftSnapshotDto snapshot)
        {
            StringBuilder builder = new StringBuilder()
                .Append("# ").AppendLine(EscapeMarkdown(snapshot.Name)).AppendLine()
                .AppendLine($"- Created: {snapshot.CreatedUtc:O}").AppendLine()
                .AppendLine("## Manuscript").AppendLine()
                .AppendLine(Nonempty(ToFormattedMarkdown(snapshot.Text, snapshot.Formats), "_No manuscript text._")).AppendLine()
                .AppendLine("## Annotations and relationships").AppendLine();
            AppendJson(builder, snapshot.Annotations);
            builder.AppendLine().AppendLine("## Snapshot comments").AppendLine();
            AppendJson(builder, snapshot.Comments);
            return builder.ToString();
        }

        /// <summary>
        /// Turns stored format spans into runs and serializes the text as Markdown.
        /// </summary>
        private static string ToFormattedMarkdown(
            string text,
            IEnumerable<FormatSpanDto> formats)
        {
            FormatRun[] runs = [.. formats.Select(format =>
            {
                // Kinds are parsed by name with the default case-sensitive overload. An unknown
                // kind stops the whole export instead of dropping formatting.
                if (!Enum.TryParse<FormatKind>(format.Kind, out FormatKind kind))
                    throw new InvalidOperationException("A committed format kind is unsupported.");
                return new FormatRun(kind, format.Start, format.Length, format.IndentLevel);
            })];
            return FormatMarkdownSerializer.ToMarkdown(text, runs);
        }

        /// <summary>
        /// A live tag with read facts gets a tag sheet, and a focus connect gets the generic record
        /// plus its consequences. Everything else, including recycled tags, uses the generic record
        /// renderer.
        /// </summary>
        private static string RenderReadableRecord(
            ProjectRecord record,
            ReadableExportRecordDescriptor descriptor,
            string documentPath,
            IReadOnlyDictionary<Guid, ReadableAsset> assets,
            IReadOnlyDictionary<TagId, TagReadFacts> tagReadFacts,
            IReadOnlyDictionary<Guid, BaseTag> tagById,
            IReadOnlyDictionary<Guid, string> outcomeNameById) =>
            record.Area == ProjectRecordArea.Live
                && record.EntityId is not null
                && record.Kind is "entity.character-tag" or "entity.location-tag" or "entity.custom-tag"
                && tagReadFacts.TryGetValue(new TagId(Guid.Parse(record.EntityId)), out TagReadFacts? facts)
                    ? RenderTagReadSheet(record, facts, documentPath, assets)
                    : record.Kind == "entity.focus-connect"
                        ? RenderFocusConnectRecord(record, descriptor, documentPath, assets, tagById, outcomeNameById)
                        : RenderRecord(record, descriptor, documentPath, assets);

        /// <summary>
        /// Unlike the scene plan section, consequences here are flat bullet groups separated by
        /// blank lines, with the text shown as a "Note" line.
        /// </summary>
        private static string RenderFocusConnectRecord(
            ProjectRecord record,
            ReadableExportRecordDescriptor descriptor,
            string documentPath,
            IReadOnlyDictionary<Guid, ReadableAsset> assets,
            IReadOnlyDictionary<Guid, BaseTag> tagById,
            IReadOnlyDictionary<Guid, string> outcomeNameById)
        {
            StringBuilder builder = new(RenderRecord(record, descriptor, documentPath, assets));
            var connect = Deserialize<FocusConnectDto>(record);
            // A connect without consequences is just the generic record.
            if (connect.Consequences.Count == 0) return builder.ToString();
            builder.AppendLine().AppendLine("## Consequences").AppendLine();
            foreach (ConsequenceDataDto consequence in connect.Consequences)
            {
                string? outcome = outcomeNameById.GetValueOrDefault(consequence.OutcomeId);
                string[] subjects = [.. consequence.SubjectTagIds
                    .Select(id => tagById.GetValueOrDefault(id))
                    .Where(static tag => tag is not null)
                    .Select(static tag => tag!.Name)];
                builder.Append("- Outcome: ").AppendLine(outcome is null ? "_None_" : EscapeMarkdown(outcome));
                builder.Append("- Subjects: ").AppendLine(subjects.Length == 0
                    ? "_None_" : string.Join(", ", subjects.Select(EscapeMarkdown)));
                if (consequence.Scale is double scale)
                    builder.Append("- Scale: ").AppendLine(scale.ToString(CultureInfo.InvariantCulture));
                if (!string.IsNullOrWhiteSpace(consequence.Text))
                    builder.Append("- Note: ").AppendLine(EscapeMarkdown(consequence.Text));
                builder.AppendLine();
            }
            return builder.ToString();
        }

        /// <summary>
        /// Renders a tag page from its read facts: header facts, authored images from the raw
        /// payload, article blocks, then navigation, back-references, appearances and progression
        /// sections only when they have content.
        /// </summary>
        private static string RenderTagReadSheet(
            ProjectRecord record,
            TagReadFacts facts,
            string documentPath,
            IReadOnlyDictionary<Guid, ReadableAsset> assets)
        {
            using JsonDocument payload = JsonDocument.Parse(record.Payload.AsMemory());
            StringBuilder builder = new StringBuilder()
                .Append("# ").AppendLine(EscapeMarkdown(facts.TagName)).AppendLine()
                .AppendLine($"- Type: {EscapeMarkdown(facts.TypeName)}")
                .AppendLine($"- Colour: {EscapeMarkdown(facts.ColorHex)}")
                .AppendLine($"- POV character: {(facts.PovSceneCount > 0 ? "Yes" : "No")}");
            RenderAuthoredImages(builder, record.Kind, payload.RootElement, documentPath, assets);
            foreach (TagReadArticleBlock block in facts.ArticleBlocks)
            {
                switch (block.Kind)
                {
                    case TagReadArticleBlockKind.SectionHeading:
                        // Heading level grows with depth and is capped at four: a section heading
                        // at depth 0 gives "##", at depth 1 "###", at depth 2 or more "####".
                        builder.AppendLine().Append('#', Math.Min(2 + block.Depth, 4)).Append(' ')
                            .AppendLine(EscapeMarkdown(block.Text)).AppendLine();
                        break;
                    case TagReadArticleBlockKind.FieldHeading:
                        // Field headings start one level lower, so depth 0 gives "###" and any
                        // deeper field heading gives "####".
                        builder.AppendLine().Append('#', Math.Min(3 + block.Depth, 4)).Append(' ')
                            .AppendLine(EscapeMarkdown(block.Text)).AppendLine();
                        break;
                    // Body text goes through the format serializer rather than EscapeMarkdown. Its
                    // images are linked after the text, and images missing from the catalog are
                    // skipped.
                    case TagReadArticleBlockKind.Body:
                        builder.AppendLine(Nonempty(FormatMarkdownSerializer.ToMarkdown(block.Text,
                            block.Runs), "_No written detail._"));
                        foreach (ImageAsset image in block.Images)
                            AppendReadableImage(builder, image.Id.Value,
                                image.DisplayName ?? "Trait image", documentPath, assets);
                        break;
                    case TagReadArticleBlockKind.Divider:
                        builder.AppendLine().AppendLine("---").AppendLine();
                        break;
                    default:
                        // Any other block kind is shown as escaped italic text.
                        builder.Append('_').Append(EscapeMarkdown(block.Text)).AppendLine("_");
                        break;
                }
            }
            // Breadcrumbs are joined with " › ", and each contained tag gets its own bullet with
            // its type name.
            if (facts.ContainmentBreadcrumbs.Count > 0 || facts.ContainedTags.Count > 0)
            {
                builder.AppendLine().AppendLine("## Navigation").AppendLine();
                if (facts.ContainmentBreadcrumbs.Count > 0)
                {
                    builder.Append("- Part of: ").AppendLine(
                        string.Join(" › ", facts.ContainmentBreadcrumbs.Select(
                            item => EscapeMarkdown(item.Name))));
                }
                foreach (TagReadLink link in facts.ContainedTags)
                    builder.Append("- Contains: **").Append(EscapeMarkdown(link.Name)).Append("** — ")
                        .AppendLine(EscapeMarkdown(link.TypeName));
            }
            if (facts.ReverseRelationshipGroups.Count > 0 || facts.Backlinks.Count > 0)
            {
                builder.AppendLine().AppendLine("## Referenced by").AppendLine();
                foreach (TagReadRelationshipGroup group in facts.ReverseRelationshipGroups)
                {
                    foreach (TagReadLink link in group.Entries)
                        builder.Append("- **").Append(EscapeMarkdown(group.Label)).Append(":** ")
                            .Append(EscapeMarkdown(link.Name)).Append(" — ")
                            .AppendLine(EscapeMarkdown(link.TypeName));
                }
                // Plain backlinks are listed only when there are no reverse relationship groups,
                // so a tag with both shows the grouped form alone.
                if (facts.ReverseRelationshipGroups.Count == 0)
                {
                    foreach (TagReadLink backlink in facts.Backlinks)
                        builder.Append("- ").Append(EscapeMarkdown(backlink.Name)).Append(" — ")
                            .AppendLine(EscapeMarkdown(backlink.TypeName));
                }
            }
            if (facts.Appearances.Count > 0)
            {
                builder.AppendLine().AppendLine("## In story").AppendLine();
                foreach (TagReadAppearance appearance in facts.Appearances)
                    builder.Append("- **").Append(EscapeMarkdown(appearance.SceneTitle)).Append("** — ")
                        .AppendLine(string.Join(", ", appearance.BeatTitles.Select(EscapeMarkdown)));
            }
            // Thread tags always get a Progression section, with a placeholder when no beats
            // exist.
            if (facts.IsThreadTag)
            {
                builder.AppendLine().AppendLine("## Progression").AppendLine();
                foreach (TagReadProgression progression in facts.Progression)
                    builder.Append("- **").Append(EscapeMarkdown(progression.SceneTitle)).Append("** — ")
                        .AppendLine(string.Join(", ", progression.RoleBeats.Select(
                            beat => $"{EscapeMarkdown(beat.BeatTitle)} ({beat.Role})")));
                if (facts.Progression.Count == 0)
                    builder.AppendLine("_No progression beats yet._");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Writes one Markdown image line linked relative to the document, or nothing when the
        /// asset is not in the catalog.
        /// </summary>
        private static void AppendReadableImage(
            StringBuilder builder,
            Guid imageId,
            string displayName,
            string documentPath,
            IReadOnlyDictionary<Guid, ReadableAsset> assets)
        {
            if (!assets.TryGetValue(imageId, out ReadableAsset? asset)) return;
            builder.Append("![").Append(EscapeMarkdown(displayName)).Append("](")
                .Append(RelativeAssetTarget(documentPath, asset.FileName)).AppendLine(")");
        }

        /// <summary>
        /// Generic page for any record: a display-name heading, live or recycled state, authored
        /// images and the whole payload as nested bullet lists.
        /// </summary>
        private static string RenderRecord(
            ProjectRecord record,
            ReadableExportRecordDescriptor descriptor,
            string documentPath,
            IReadOnlyDictionary<Guid, ReadableAsset> assets)
        {
            using JsonDocument payload = JsonDocument.Parse(record.Payload.AsMemory());
            StringBuilder builder = new StringBuilder()
                .Append("# ").AppendLine(EscapeMarkdown(ReadDisplayName(record, descriptor.DisplayLabel)))
                .AppendLine()
                .AppendLine($"- State: {(record.Area == ProjectRecordArea.Live ? "Live" : "Recycled")}");
            RenderAuthoredImages(builder, record.Kind, payload.RootElement, documentPath, assets);
            builder.AppendLine().AppendLine("## Authored and structural state").AppendLine();
            RenderSemanticJson(builder, payload.RootElement, 0);
            return builder.ToString();
        }

        /// <summary>
        /// Finds image ids in the raw payload by fixed camelCase property names for each kind.
        /// Known assets are linked, and unknown ids get a placeholder naming the missing reference.
        /// </summary>
        private static void RenderAuthoredImages(
            StringBuilder builder,
            string recordKind,
            JsonElement root,
            string documentPath,
            IReadOnlyDictionary<Guid, ReadableAsset> assets)
        {
            List<(string Label, Guid ImageId)> associations = [];
            bool isTag = recordKind is "entity.character-tag" or "entity.location-tag" or "entity.custom-tag";
            if (isTag)
            {
                AddOptionalImage(root, "profileImageId", "Profile image", associations);
                AddOptionalImage(root, "iconImageId", "Icon image", associations);
                AddImageArray(root, "galleryImageIds", "Gallery image", associations);
            }
            else if (recordKind == "entity.trait")
            {
                AddImageArray(root, "imageIds", "Gallery image", associations);
            }
            else if (recordKind == "entity.map-image")
            {
                AddOptionalImage(root, "imageId", "Map background", associations);
            }
            else if (recordKind == "entity.snippet")
            {
                AddOptionalImage(root, "imageId", "Corkboard image", associations);
            }
            // Kinds with no image properties, or no valid ids, produce no Images section.
            if (associations.Count == 0) return;
            builder.AppendLine().AppendLine("## Images").AppendLine();
            foreach ((string label, Guid imageId) in associations)
            {
                builder.Append("### ").AppendLine(EscapeMarkdown(label)).AppendLine();
                if (assets.TryGetValue(imageId, out ReadableAsset? asset))
                {
                    string target = RelativeAssetTarget(documentPath, asset.FileName);
                    // The image record's alt text wins, and otherwise the asset's display name is
                    // used.
                    string alt = string.IsNullOrWhiteSpace(asset.AlternateText)
                        ? asset.DisplayName : asset.AlternateText;
                    builder.Append("![").Append(EscapeMarkdown(alt)).Append("](")
                        .Append(target).AppendLine(")");
                }
                else
                {
                    builder.Append("_Image unavailable in this export (")
                        .Append(CompactReference("asset", imageId)).AppendLine(")._");
                }
                builder.AppendLine();
            }
        }

        /// <summary>
        /// Adds an image only when the property exists, is a string and parses as a GUID. Anything
        /// else is ignored silently.
        /// </summary>
        private static void AddOptionalImage(
            JsonElement root,
            string propertyName,
            string label,
            ICollection<(string Label, Guid ImageId)> associations)
        {
            if (root.TryGetProperty(propertyName, out JsonElement value)
                && value.ValueKind == JsonValueKind.String
                && Guid.TryParse(value.GetString(), out Guid imageId))
            {
                associations.Add((label, imageId));
            }
        }

        /// <summary>
        /// Numbering counts only valid entries. For ["x", g1, g2] the labels are "Gallery image 1"
        /// and "Gallery image 2".
        /// </summary>
        private static void AddImageArray(
            JsonElement root,
            string propertyName,
            string label,
            ICollection<(string Label, Guid ImageId)> associations)
        {
            if (!root.TryGetProperty(propertyName, out JsonElement values)
                || values.ValueKind != JsonValueKind.Array) return;
            int index = 0;
            foreach (JsonElement value in values.EnumerateArray())
            {
                if (value.ValueKind == JsonValueKind.String
                    && Guid.TryParse(value.GetString(), out Guid imageId))
                {
                    associations.Add(($"{label} {++index}", imageId));
                }
            }
        }

        /// <summary>
        /// Builds a link from a document to an exported asset by climbing one level for each '/' in
        /// the document path, then escaping the file name so spaces and brackets survive in link
        /// syntax.
        /// </summary>
        private static string RelativeAssetTarget(string documentPath, string assetFileName)
        {
            // For example "Tags/Characters/Hero.md" has two slashes, giving
            // "../../Assets/Files/…", while "Plans.md" has none and links straight to
            // "Assets/Files/…".
            int depth = documentPath.Count(static character => character == '/');
            string traversal = string.Concat(Enumerable.Repeat("../", depth));
            return traversal + "Assets/Files/" + Uri.EscapeDataString(assetFileName);
        }

        /// <summary>
        /// Renders any JSON value as nested Markdown bullets indented two spaces per level.
        /// associationName carries the parent property name down so GUID values and keys can be
        /// labelled by kind.
        /// </summary>
        private static void RenderSemanticJson(StringBuilder builder, JsonElement element, int depth, string? associationName = null)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    // Properties are sorted by ordinal name so output does not depend on payload
                    // property order.
                    foreach (JsonProperty property in element.EnumerateObject()
                        .OrderBy(static property => property.Name, StringComparer.Ordinal))
                    {
                        // A property whose name is a GUID is treated as a map entry keyed by id.
                        // It is labelled with a compact reference whose kind comes from the
                        // enclosing property, for example keys under "beatIds" show as "[beat-…]".
                        if (Guid.TryParse(property.Name, out Guid associationIdentity))
                        {
                            string kind = associationName is null
                                ? "association" : AssociationKind(associationName);
                            builder.Append(' ', depth * 2).Append("- **")
                                .Append(CompactReference(kind, associationIdentity)).Append("**:");
                            if (IsScalar(property.Value))
                            {
                                builder.Append(' ').AppendLine(Scalar(property.Value, associationName));
                            }
                            else
                            {
                                builder.AppendLine();
                                RenderSemanticJson(builder, property.Value, depth + 1, associationName);
                            }
                            continue;
                        }
                        // Properties named id or localPath in any first-letter case are left out.
                        // Everything else gets a humanized label, and nested values pass this
                        // property name down as their association.
                        if (ToPascalCase(property.Name) is not ("Id" or "LocalPath"))
                        {
                            builder.Append(' ', depth * 2).Append("- **")
                                .Append(EscapeMarkdown(Humanize(property.Name))).Append("**:");
                            if (IsScalar(property.Value)) builder.Append(' ').AppendLine(Scalar(property.Value, property.Name));
                            else
                            {
                                builder.AppendLine();
                                RenderSemanticJson(builder, property.Value, depth + 1, property.Name);
                            }
                        }
                    }
                    break;
                case JsonValueKind.Array:
                    // Array items are numbered from 1 and inherit the parent's association name,
                    // and an empty array shows "_Empty_".
                    int index = 0;
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        builder.Append(' ', depth * 2).Append("- Item ").Append(++index).Append(':');
                        if (IsScalar(item)) builder.Append(' ').AppendLine(Scalar(item, associationName));
                        else
                        {
                            builder.AppendLine();
                            RenderSemanticJson(builder, item, depth + 1, associationName);
                        }
                    }
                    if (index == 0) builder.Append(' ', depth * 2).AppendLine("- _Empty_");
                    break;
                default:
                    builder.Append(' ', depth * 2).AppendLine(Scalar(element, associationName));
                    break;
            }
        }

        /// <summary>
        /// Deserializes a record payload with the canonical options. A literal JSON null throws
        /// with the record key instead of returning null.
        /// </summary>
        private static T Deserialize<T>(ProjectRecord record) where T : class =>
            JsonSerializer.Deserialize<T>(record.Payload.AsSpan(), CanonicalJson.Options)
                ?? throw new InvalidOperationException($"Canonical record '{record.RecordKey}' contains JSON null.");

        /// <summary>
        /// Uses the first non-blank string among title, name, displayName, displayText and body, in
        /// that order.
        /// </summary>
        private static string ReadDisplayName(ProjectRecord record, string fallback)
        {
            using JsonDocument document = JsonDocument.Parse(record.Payload.AsMemory());
            foreach (string propertyName in new[] { "title", "name", "displayName", "displayText", "body" })
            {
                if (document.RootElement.TryGetProperty(propertyName, out JsonElement property)
                    && property.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(property.GetString()))
                {
                    return property.GetString()!;
                }
            }
            // With no such text, a record with an entity id gets the fallback plus kind and
            // dashless id, for example "Lane [lane-<32 hex>]". Without an id it gets the bare
            // fallback.
            return record.EntityId is null ? fallback : $"{fallback} [{KindSuffix(record.Kind)}-{record.EntityId.Replace("-", string.Empty)}]";
        }

        /// <summary>
        /// Returns the text after the last dot, so "entity.scene-data" gives "scene-data". A kind
        /// without a dot is returned whole.
        /// </summary>
        private static string KindSuffix(string kind) =>
            kind[(kind.LastIndexOf('.') + 1)..];

        /// <summary>
        /// Only the first character is uppercased, so "localPath" becomes "LocalPath" and the rest
        /// stays as it is.
        /// </summary>
        private static string ToPascalCase(string value) =>
            value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..];

        /// <summary>
        /// Takes the first 16 bytes of the SHA-256 hash of the strict UTF-8 bytes, so the same
        /// record key always yields the same GUID.
        /// </summary>
        private static Guid StableGuid(string value) =>
            new(SHA256.HashData(Utf8.GetBytes(value)).AsSpan(0, 16));

        /// <summary>
        /// Text entries are stored as UTF-8 bytes without a byte order mark.
        /// </summary>
        private static ReadableExportEntry TextEntry(string path, string text) =>
            new(path, ImmutableArray.Create<byte>(Utf8.GetBytes(text)));

        /// <summary>
        /// Only null or empty counts as missing. Whitespace-only text is kept as it is.
        /// </summary>
        private static string Nonempty(string value, string fallback) =>
            string.IsNullOrEmpty(value) ? fallback : value;

        /// <summary>
        /// Like Nonempty, but present text is escaped so authored characters cannot become Markdown
        /// syntax.
        /// </summary>
        private static string AuthoredBlock(string value, string fallback) =>
            string.IsNullOrEmpty(value) ? fallback : EscapeMarkdown(value);

        /// <summary>
        /// Puts a backslash before each Markdown-significant character, for example "v1.2 (draft)"
        /// becomes "v1\.2 \(draft\)".
        /// </summary>
        private static string EscapeMarkdown(string value)
        {
            StringBuilder builder = new(value.Length);
            foreach (char character in value)
            {
                if (character is '\\' or '`' or '*' or '_' or '{' or '}' or '[' or ']'
                    or '(' or ')' or '#' or '+' or '-' or '.' or '!' or '<' or '>' or '|')
                {
                    builder.Append('\\');
                }
                builder.Append(character);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Joins references with commas. An empty sequence gives "_None_", and so does any
        /// Guid.Empty entry, through CompactReference.
        /// </summary>
        private static string JoinReferences(IEnumerable<Guid> ids, string associationName) =>
            string.Join(", ", ids.Select(id => CompactReference(associationName, id)).DefaultIfEmpty("_None_"));

        /// <summary>
        /// Gives a lowercased, sanitized kind and a dashless id in brackets, for example
        /// "[beat-&lt;32 hex&gt;]". An empty GUID means no reference and gives "_None_".
        /// </summary>
        private static string CompactReference(string associationName, Guid id) =>
            id == Guid.Empty ? "_None_"
                : $"[{ReadableExportNaming.SanitizeSegment(associationName, 96).ToLowerInvariant()}-{id:N}]";

        /// <summary>
        /// Serializes the value with the canonical options and renders it through the same bullet
        /// renderer as record payloads.
        /// </summary>
        private static void AppendJson<T>(StringBuilder builder, T value)
        {
            using JsonDocument document = JsonSerializer.SerializeToDocument(value, CanonicalJson.Options);
            RenderSemanticJson(builder, document.RootElement, 0);
        }

        private static bool IsScalar(JsonElement element) =>
            element.ValueKind is not JsonValueKind.Object and not JsonValueKind.Array;

        /// <summary>
        /// A string that parses as a GUID becomes a compact reference only when an association name
        /// is known. Other strings are escaped, null gives "_None_", and numbers show as raw JSON
        /// in backticks.
        /// </summary>
        private static string Scalar(JsonElement element, string? associationName = null)
        {
            if (element.ValueKind == JsonValueKind.String
                && Guid.TryParse(element.GetString(), out Guid id)
                && associationName is not null)
            {
                return CompactReference(AssociationKind(associationName), id);
            }
            return element.ValueKind switch
            {
                JsonValueKind.String => Scalar(element.GetString()),
                JsonValueKind.Null => "_None_",
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => "`" + element.GetRawText() + "`"
            };
        }

        /// <summary>
        /// Splits camelCase into lowercase words with the first letter capitalized, for example
        /// "povCharacterId" gives "Pov character id".
        /// </summary>
        private static string Humanize(string propertyName)
        {
            StringBuilder builder = new(propertyName.Length + 8);
            for (int index = 0; index < propertyName.Length; index++)
            {
                char character = propertyName[index];
                // A space is inserted only where an uppercase letter follows a non-uppercase one,
                // so runs of capitals stay together: "imageURL" gives "Image url".
                if (index > 0 && char.IsUpper(character) && !char.IsUpper(propertyName[index - 1])) builder.Append(' ');
                builder.Append(index == 0 ? char.ToUpperInvariant(character) : char.ToLowerInvariant(character));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Strips a trailing "Ids" or "Id" after capitalizing: "beatIds" gives "Beat" and "sceneId"
        /// gives "Scene". A bare "id" leaves nothing and falls back to "association".
        /// </summary>
        private static string AssociationKind(string propertyName)
        {
            string name = ToPascalCase(propertyName);
            if (name.EndsWith("Ids", StringComparison.Ordinal)) name = name[..^3];
            else if (name.EndsWith("Id", StringComparison.Ordinal)) name = name[..^2];
            return name.Length == 0 ? "association" : name;
        }

        /// <summary>
        /// Null or empty strings show as "_Empty_", and everything else is escaped.
        /// </summary>
        private static string Scalar(string? value) =>
            string.IsNullOrEmpty(value) ? "_Empty_" : EscapeMarkdown(value);
    }
}
